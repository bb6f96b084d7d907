using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;
using Selravo.Core.Configuration.Sections;

namespace Selravo.Bridge;

/// <summary>Transport for reaching Atlas, the value hub Bridge writes to.</summary>
public sealed class AtlasEndpointSettings
{
    /// <summary>Host.</summary>
    [PropertyFieldType(PropertyFieldType.Text)]
    [Display(Name = "Host", Prompt = "localhost")]
    public string? Host { get; set; }

    /// <summary>Port.</summary>
    [PropertyFieldType(PropertyFieldType.Integer)]
    [Display(Name = "Port", Prompt = "4551", Description = "4551 plaintext, 4552 TLS.")]
    public int? Port { get; set; }

    /// <summary>Use TLS.</summary>
    [Display(Name = "Use TLS", Description = "Reach Atlas over HTTPS. Set the port to match.")]
    public bool UseTls { get; set; }

    /// <summary>Authentication.</summary>
    [Display(
        Name = "Authentication",
        Description = "Whether Bridge sends a token to this Atlas, and whose. Custom only when this Atlas is served by a different Pulse.")]
    public ConnectionAuthSettings Auth { get; set; } = new();
}
