/*
 * Describes the Kestrel endpoint settings as a tree of mutable classes: Endpoints holds an HTTP
 * and an HTTPS endpoint, and the HTTPS endpoint holds a certificate path and password. Every
 * nested object starts as new(), so a fresh tree has no null branches; only the URL, path and
 * password strings start null. The attributes supply each field's label, prompt, description and
 * input kind.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;

namespace Selravo.Core.Configuration.Sections;

public sealed class KestrelSettings
{
    [Display(Name = "Endpoints")]
    public KestrelEndpoints Endpoints { get; set; } = new();
}


public sealed class KestrelEndpoints
{
    [Display(Name = "HTTP")]
    public KestrelHttpEndpoint Http { get; set; } = new();
    [Display(Name = "HTTPS")]
    public KestrelHttpsEndpoint Https { get; set; } = new();
}


public sealed class KestrelHttpEndpoint
{
    [PropertyFieldType(UI.Enums.PropertyFieldType.Url)]
    [Display(Name = "URL", Prompt = "e.g. http://0.0.0.0:8080")]
    public string? Url { get; set; }
}


public sealed class KestrelHttpsEndpoint
{
    [PropertyFieldType(UI.Enums.PropertyFieldType.Url)]
    [Display(Name = "URL", Prompt = "e.g. https://0.0.0.0:8443")]
    public string? Url { get; set; }
    [Display(Name = "Certificate")]
    public KestrelCertificate Certificate { get; set; } = new();
}


public sealed class KestrelCertificate
{
    /// <summary>
    /// Whether this path is used depends on the certificate-management switch under
    /// Pulse:Cert:Enabled.
    /// </summary>
    [PropertyFieldType(UI.Enums.PropertyFieldType.FilePath)]
    [Display(Name = "Path", Description = "Path to the PFX / PEM certificate file. Used only when certificate management is off; while it is on, the host serves its own certificate and ignores this.")]
    public string? Path { get; set; }

    /// <summary>
    /// DataType.Password marks the value as a secret, and a blank entry keeps the stored password.
    /// </summary>
    [DataType(DataType.Password)]
    [Display(Name = "Password", Description = "Password for a PFX whose private key is encrypted. Blank for an unprotected PFX or a PEM pair. Leave blank to keep the current value.")]
    public string? Password { get; set; }
}
