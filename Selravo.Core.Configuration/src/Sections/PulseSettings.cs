/*
 * Describes the Pulse section as a settings tree. Its property paths match the keys
 * PulseConnection reads: Host, Port, UseTls, Cert (Enabled, Install, AutoNames, Names) and Auth
 * (Enabled, ClientId, ClientSecret). Gage is the only subsection that PulseConnection does not
 * read. Each subsection starts as new(), and list and dictionary values start empty rather than
 * null.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;

namespace Selravo.Core.Configuration.Sections;

public sealed class PulseSettings
{
    /// <summary>
    /// This is nullable so an unset host stays empty. PulseConnection then falls back to localhost,
    /// the value the prompt shows.
    /// </summary>
    [PropertyFieldType(UI.Enums.PropertyFieldType.Host), Display(Name = "Host", Prompt = "localhost")]
    public string? Host { get; set; }

    /// <summary>
    /// When this is null, PulseConnection uses its default port, 4542, which is also the prompt.
    /// </summary>
    [PropertyFieldType(UI.Enums.PropertyFieldType.Port), Display(Name = "Port", Prompt = "4542")]
    public int? Port { get; set; }

    [Display(Name = "Use TLS")]
    public bool UseTls { get; set; }

    [Display(Name = "Certificate")]
    public PulseCertSettings Cert { get; set; } = new();

    [Display(Name = "Gage", Description = "Pulse-proxied Gage assistant. Models are never declared here - they are pinned from Pulse's own catalog.")]
    public PulseGageSettings Gage { get; set; } = new();

    [Display(Name = "Authentication", Description = "OpenID Connect client this host presents to Pulse, which is also the identity provider.")]
    public PulseAuthSettings Auth { get; set; } = new();
}


public sealed class PulseCertSettings
{
    [Display(Name = "Sync enabled", Description = "Sync the Pulse-issued certificate on startup.")]
    public bool Enabled { get; set; }

    [Display(Name = "Install root CA", Description = "Trust Pulse's root CA in this machine's operating-system trust store, so browsers and other tools here trust Pulse-signed certificates. Off trusts it only inside this host. On Linux the system store needs root; without it the host logs how to trust the CA another way.")]
    public bool Install { get; set; }

    [Display(Name = "Derive names", Description = "Also add names this host works out itself: the hosts in its listener URLs, and this machine's own names and addresses. Off keeps the extra names plus loopback only.")]
    public bool AutoNames { get; set; }

    /// <summary>
    /// The list starts empty, and an empty list adds no extra names. Each entry is a single DNS
    /// name or IP address.
    /// </summary>
    [Display(Name = "Extra names", Description = "DNS names or IP addresses to add to this host's certificate, e.g. a Kubernetes Service name or the LAN IP clients dial. Only adds; localhost and 127.0.0.1 are always included. A certificate lacking a listed name is replaced on the next sync.")]
    public List<string> Names { get; set; } = new();
}


public sealed class PulseGageSettings
{
    [Display(Name = "Enabled", Description = "Offer the Gage assistant. Models come from Pulse's Gage catalog; none is declared locally.")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Keys are agent names and values are Gage model handles. With an empty map, every agent uses
    /// the default that Pulse computes.
    /// </summary>
    [Display(Name = "Agent model overrides", Description = "Optional agent-name to Gage-model-handle overrides. Unlisted agents use Pulse's computed default.")]
    public Dictionary<string, string> Agents { get; set; } = new();
}


public sealed class PulseAuthSettings
{
    [Display(Name = "Enabled", Description = "Require OpenID Connect authentication. When off, all requests are allowed.")]
    public bool Enabled { get; set; }

    /// <summary>
    /// DisplayWhen shows this field only while Enabled is true. When it is left empty,
    /// PulseConnection uses the product name as the client ID.
    /// </summary>
    [DisplayWhen(nameof(Enabled), UI.Enums.Condition.EqualTo, true), Display(Name = "Client ID")]
    public string? ClientId { get; set; }

    /// <summary>
    /// This field is shown under the same condition as ClientId. PulseConnection reads a missing
    /// secret as an empty string and prints it redacted.
    /// </summary>
    [DisplayWhen(nameof(Enabled), UI.Enums.Condition.EqualTo, true), DataType(DataType.Password)]
    [Display(Name = "Client secret", Description = "Leave blank to keep the current value.")]
    public string? ClientSecret { get; set; }
}
