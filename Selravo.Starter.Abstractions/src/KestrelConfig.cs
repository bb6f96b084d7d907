using System.ComponentModel.DataAnnotations;
using Selravo.Core.Configuration.Sections;

namespace Selravo.Starter;

/// <summary>
/// A service's web listeners, in the Kestrel:Endpoints:Http/Https shape the service reads (the same
/// form as <see cref="KestrelSettings"/>).
/// </summary>
public sealed class KestrelConfig : IValidatableObject
{
    [Display(Name = "Endpoints")]
    public KestrelEndpoints Endpoints { get; set; } = new();

    /// <summary>Listeners on localhost at the given HTTP and HTTPS ports.</summary>
    public static KestrelConfig CreateDefault(int httpPort, int httpsPort) => new()
    {
        Endpoints = new KestrelEndpoints
        {
            Http = new KestrelHttpEndpoint { Url = $"http://localhost:{httpPort}" },
            Https = new KestrelHttpsEndpoint { Url = $"https://localhost:{httpsPort}" }
        }
    };

    /// <summary>A set URL must be an absolute http(s) URL whose port lies in 1..65535.</summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        foreach (var (name, url) in new[] { ("HTTP", Endpoints?.Http?.Url), ("HTTPS", Endpoints?.Https?.Url) })
        {
            if (string.IsNullOrWhiteSpace(url))
                continue;
            if (!Uri.TryCreate(url.Replace("://+", "://localhost").Replace("://*", "://localhost"), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || uri.Port is < 1 or > 65535)
                yield return new ValidationResult($"{name} URL '{url}' is not a valid http(s) URL with a port between 1 and 65535.", [nameof(Endpoints)]);
        }
    }
}
