using System.ComponentModel.DataAnnotations;

namespace Selravo.Starter;

/// <summary>
/// Where a service finds Pulse and how it signs in (the Pulse section it reads). Unset values leave
/// the service's own defaults in force.
/// </summary>
public sealed class RemotePulseClientConfig
{
    [Display(Name = "Host", Prompt = "localhost")]
    public string? Host { get; set; }

    [Range(1, 65535)]
    [Display(Name = "Port", Prompt = "4542")]
    public int? Port { get; set; }

    [Display(Name = "Use TLS")]
    public bool? UseTls { get; set; }

    [Display(Name = "Authentication", Description = "OpenID Connect client this service presents to Pulse, which is also the identity provider.")]
    public AuthConfig Auth { get; set; } = new();
}
