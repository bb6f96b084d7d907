using System.ComponentModel.DataAnnotations;

namespace Selravo.Starter;

/// <summary>
/// The OpenID Connect client a service presents to Pulse (the Pulse:Auth section it reads).
/// </summary>
public sealed class AuthConfig
{
    public AuthConfig()
    {
    }

    /// <summary>A client named after the service, e.g. "Historian".</summary>
    public AuthConfig(string clientId)
    {
        ClientId = clientId;
    }

    [Display(Name = "Enabled", Description = "Require OpenID Connect authentication. When off, all requests are allowed.")]
    public bool Enabled { get; set; }

    [Display(Name = "Client ID")]
    public string? ClientId { get; set; }

    [DataType(DataType.Password)]
    [Display(Name = "Client secret", Description = "Leave blank to keep the current value.")]
    public string? ClientSecret { get; set; }
}
