/*
 * Defines the configuration shape for the Pulse host. The root object holds one flag plus nested
 * section objects for the certificate authority, logging, listeners, sign-in, telemetry consent
 * and the assistant. Every section property starts as a new instance, so a section missing from
 * configuration yields its defaults instead of null. Display attributes carry a label and
 * description for each setting, and PublicAddress is also marked as a URL field.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.Configuration.Sections;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Pulse;

/// <summary>
/// Top-level host configuration shape.
/// </summary>
[Display(Name = "Host settings")]
public sealed class HostSettings
{
    /// <summary>
    /// Defaults to false, so exception detail stays out of error responses unless configuration
    /// turns it on.
    /// </summary>
    [Display(Name = "Detailed errors",
        Description = "Return full exception detail in error responses. Leave off in production.")]
    public bool DetailedErrors { get; set; }

    /// <summary>
    /// Initialized here so that, with no Cert section, all certificate flags read false and Names
    /// is empty.
    /// </summary>
    [Display(Name = "Certificate",
        Description = "Pulse's own certificate authority. The other components get their certificates from it.")]
    public CertSettings Cert { get; set; } = new();

    [Display(Name = "Logging", Description = "Serilog minimum-level configuration.")]
    public SerilogSettings Serilog { get; set; } = new();

    [Display(Name = "Kestrel", Description = "HTTP / HTTPS listener endpoints.")]
    public KestrelSettings Kestrel { get; set; } = new();

    [Display(Name = "Authentication",
        Description = "Pulse's own sign-in settings. Pulse is the identity provider, so it has no client ID or secret of its own.")]
    public AuthSettings Auth { get; set; } = new();

    [Display(Name = "Telemetry", Description = "Diagnostic data Pulse forwards to Contoso Data.")]
    public ConsentSettings Consent { get; set; } = new();

    [Display(Name = "Gage", Description = "Pulse's own assistant. Models come from Pulse's Gage catalog; none is declared here.")]
    public PulseGageSettings Gage { get; set; } = new();
}

/// <summary>
/// Each flag defaults to false, so an unconfigured host does not act as its own certificate
/// authority, install the root CA or derive extra names.
/// </summary>
public sealed class CertSettings
{
    [Display(Name = "Auto-manage enabled",
        Description = "Run Pulse as its own certificate authority (issuing/renewing its leaf certificate and serving the CA bootstrap other hosts trust). Set to false to supply your own certificate via Kestrel:Endpoints:Https:Certificate:Path instead.")]
    public bool Enabled { get; set; }

    [Display(Name = "Install root CA",
        Description = "Trust Pulse's root CA in this machine's operating-system trust store, so browsers and other tools here trust what it signs. Off trusts it only inside Pulse. On Linux the system store needs root; without it Pulse logs how to trust the CA another way.")]
    public bool Install { get; set; }

    [Display(Name = "Derive names",
        Description = "Also add names Pulse works out itself: the hosts in the public address, the assistant's self-address and the listener URLs, and this machine's own names and addresses. Off keeps the extra names plus loopback only.")]
    public bool AutoNames { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so code reading it can enumerate it without a null
    /// check.
    /// </summary>
    [Display(Name = "Extra names",
        Description = "DNS names or IP addresses to add to Pulse's own certificate, e.g. a Kubernetes Service name or the LAN IP clients dial. Only adds; localhost and 127.0.0.1 are always included. A certificate lacking a listed name is regenerated.")]
    public List<string> Names { get; set; } = [];
}

/// <summary>
/// Holds a single optional setting; with no value configured, PublicAddress stays null.
/// </summary>
public sealed class AuthSettings
{
    [Display(Name = "Public address",
        Prompt = "e.g. https://pulse.example:4542",
        Description = "Where browsers and clients reach Pulse: an https origin with no path. It also names Pulse in every token, as this address plus /auth. Empty sends each browser to the address its caller used. Other hosts cache Pulse's discovery document, so restart them after changing this.")]
    [PropertyFieldType(PropertyFieldType.Url)]
    public string? PublicAddress { get; set; }
}

/// <summary>
/// Telemetry defaults to false, so diagnostic sharing is off until it is configured.
/// </summary>
public sealed class ConsentSettings
{
    [Display(Name = "Share telemetry",
        Description = "Send each component's daily diagnostic counts and platform details to Contoso Data. Off by default. For contractual reasons, license telemetry messages are sent either way. Applies within five minutes, no restart needed.")]
    public bool Telemetry { get; set; }
}
