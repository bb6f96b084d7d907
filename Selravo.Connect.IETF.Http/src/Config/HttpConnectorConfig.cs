using System.ComponentModel.DataAnnotations;

namespace Selravo.Connect.IETF.Http.Config;

/// <summary>
/// Root configuration model — deserialized from the provided IConfiguration section.
/// This is intentionally not exposed as a schema (internal); set via IConfiguration.
/// </summary>
internal sealed class HttpConnectorConfig
{
    /// <summary>
    /// Step, chain and endpoint paths are appended to this.
    /// </summary>
    public string BaseUrl { get; set; } = "";
    public Dictionary<string, string> Variables { get; set; } = [];
    public AuthConfig? Auth { get; set; }
    public Dictionary<string, string> DefaultHeaders { get; set; } = [];
    public Dictionary<string, string> DefaultQueryParams { get; set; } = [];
    /// <summary>
    /// Request timeout in seconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    public RetryConfig Retry { get; set; } = new();
    public SubscriptionConfig Subscription { get; set; } = new();
    /// <summary>
    /// Named steps run before endpoints and are reachable through the [steps.{name}.{path}] token.
    /// </summary>
    public List<StepConfig> Steps { get; set; } = [];

    // ─── Flat / multi-endpoint settings ───────────────────────────────────────
    /// <summary>Each endpoint is either an HTTP (REST) or an SSE subscription.</summary>
    public List<EndpointConfig> Endpoints { get; set; } = [];
    /// <summary>Bypass TLS certificate validation. Do not use in production.</summary>
    public bool IgnoreSslErrors { get; set; }
}
