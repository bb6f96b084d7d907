namespace Selravo.Connect.IETF.Http.Config;

/// <summary>
/// Configuration for a single HTTP endpoint — one polled path or one SSE stream.
/// Appears only under HttpConnectorConfig.Endpoints; flat HTTP/SSE connections are
/// single-endpoint connections.
/// </summary>
internal sealed class EndpointConfig
{
    /// <summary>REST: the endpoint's polled path. SSE: the stream path.</summary>
    public string BindingPath { get; set; } = "";

    // ─── REST (HTTP subscription) settings ───────────────────────────────────
    public string Method { get; set; } = "GET";
    /// <summary>Relative path appended to HttpConnectorConfig.BaseUrl.</summary>
    public string Path { get; set; } = "";
    public Dictionary<string, string> Headers { get; set; } = [];
    public Dictionary<string, string>? Body { get; set; }
    public string ContentType { get; set; } = "application/json";

    /// <summary>Per-endpoint source-chain steps (anonymous [prepare|auth] steps), run before this endpoint's request.</summary>
    public List<ChainStepConfig> Chain { get; set; } = [];

    /// <summary>JSONPath to array that drives a per-element fan-out (e.g. "$.assets[*]").</summary>
    public string? FanOut { get; set; }
    /// <summary>
    /// Upper bound on fan-out elements processed at once.
    /// </summary>
    public int FanOutConcurrency { get; set; } = 4;

    public PaginationConfig? Pagination { get; set; }
    public string Realtime { get; set; } = "Poll";   // Poll | Changes
    public TimeSpan? PollInterval { get; set; }

    // ─── Response parsing ─────────────────────────────────────────────────────
    /// <summary>JSONPath to array within response body, e.g. "$.data" or "$" for root array. Empty = root is array.</summary>
    public string BodyArrayPath { get; set; } = "";
    /// <summary>JSONPath within each item to extract the timestamp, e.g. "$.created_at". Empty = row index.</summary>
    public string TimestampPath { get; set; } = "";
    public string TimestampFormat { get; set; } = "Iso8601";
    /// <summary>DateTimeOffset format string used when TimestampFormat = Custom.</summary>
    public string? TimestampCustomFormat { get; set; }
    /// <summary>DateTimeOffset format string used when formatting outbound timestamps (start/end time). Empty = ISO 8601.</summary>
    public string? RequestTimestampFormat { get; set; }
    /// <summary>Custom format string used when <see cref="RequestTimestampFormat"/> = Custom.</summary>
    public string? RequestTimestampCustomFormat { get; set; }
    /// <summary>Column definitions. Must be non-empty for REST endpoints.</summary>
    public List<ColumnMapping> Columns { get; set; } = [];

    // ─── SSE (stream subscription) settings ───────────────────────────────────
    /// <summary>SSE endpoint settings (stream path, timestamp and column mappings).</summary>
    public SseConfig? Sse { get; set; }
}
