/*
 * Holds the settings for a Portal client: where to reach the host, how this component instance
 * identifies itself, and optional callbacks that fetch access and identity tokens.
 */
namespace Selravo.Portal.Client;

public class PortalClientOptions
{
    internal const string ApiKey = "YOUR_API_KEY";

    internal const string ApiKeyHeader = "X-Api-Key";

    public string Host { get; set; } = "localhost";

    public int Port { get; set; } = 4541;

    public bool UseTls { get; set; }

    /// <summary>
    /// Derived from the other properties. With the defaults and UseTls off, it yields scheme http,
    /// host localhost and port 4541. Turning UseTls on changes only the scheme, to https.
    /// </summary>
    public string HostUrl => $"http{(UseTls ? "s" : "")}://{Host}:{Port}";

    public string Product => "Selravo";

    public string Component { get; set; } = "";

    public string InstanceId { get; set; } = "";

    public bool IdentityPersisted { get; set; } = true;

    public string Version { get; set; } = "";

    public bool Migration { get; set; }

    public bool RetryUnacknowledged { get; set; }

    public Func<CancellationToken, Task<string>>? AccessTokenProvider { get; set; }

    public Func<CancellationToken, Task<string>>? IdentityTokenProvider { get; set; }
}
