/*
 * Describes one Atlas target for the connector: identity and display labels, the network address
 * parts, the reconnect delay and authentication settings, annotated for a settings UI. Host, Port
 * and UseTls are combined by HubUrl into the hub endpoint URL. Port and UseTls are nullable so
 * that an unset value falls back to AtlasOptions.DefaultAddress. The DefaultValue attributes
 * describe defaults for the UI but do not assign the properties themselves.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Core.Configuration.Addressing;
using Selravo.Core.Configuration.Sections;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Connect;

public sealed class AtlasConfig
{
    [Display(Name = "Id", Description = "Immutable surrogate identifier for this Atlas target.", Order = 0)]
    public string Id { get; set; } = "";

    [Display(Name = "Name", Description = "Editable display label. Not an identity - renaming breaks nothing.", Order = 1)]
    public string Name { get; set; } = "";

    [Display(Name = "Alias", Description = "Human-readable identifier accepted in place of the id. Unique within this host.", Order = 2)]
    public string? Alias { get; set; }

    [Display(Name = "Description", Description = "What this target is for. Free text - nothing reads it.", Order = 3)]
    public string? Description { get; set; }

    [PropertyFieldType(PropertyFieldType.Host)]
    [Display(Name = "Host", Description = "Hostname or IP address of the Atlas.", Prompt = "e.g. localhost", Order = 3)]
    public string? Host { get; set; }

    /// <summary>
    /// RangeAttribute treats null as valid, so an unset Port passes validation and is filled from
    /// AtlasOptions.DefaultAddress in HubUrl.
    /// </summary>
    [Range(1, 65535)]
    [PropertyFieldType(PropertyFieldType.Port)]
    [DefaultValue(4552)]
    [Display(Name = "Port", Description = "Port Atlas listens on (4552 TLS, 4551 plaintext).", Order = 4)]
    public int? Port { get; set; }

    [DefaultValue(true)]
    [Display(Name = "Use TLS", Description = "Reach Atlas over HTTPS. Switch off only together with port 4551.", Order = 5)]
    public bool? UseTls { get; set; }

    /// <summary>
    /// Derived on every read and hidden from browsing, so it is never edited or stored on its own.
    /// </summary>
    [Browsable(false)]
    public string? HubUrl
    {
        get
        {
            // A null, empty or whitespace-only Host yields no URL, whatever Port and UseTls hold.
            // For example, Host "localhost" with Port and UseTls both null builds the address from
            // "localhost" plus the default port and TLS flag.
            if (!string.IsNullOrWhiteSpace(Host))
            {
                var address = new ComponentAddress(
                    Host!,
                    Port ?? AtlasOptions.DefaultAddress.Port,
                    UseTls ?? AtlasOptions.DefaultAddress.UseTls);
                return address.UrlWithPath("/hubs/connector");
            }
            return null;
        }
    }

    /// <summary>
    /// Not nullable and carries no range check, so configuration can set zero or a negative value
    /// here.
    /// </summary>
    [Display(Name = "Reconnect delay (seconds)", Description = "Delay between reconnect attempts.", Order = 6)]
    public int ReconnectDelaySeconds { get; set; } = 5;

    [Display(Name = "Authentication", Description = "Whether this connector sends a token to this Atlas, and whose. Custom only when this Atlas is served by a different Pulse.", Order = 7)]
    public ConnectionAuthSettings Auth { get; set; } = new();
}
