using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// A configured provider instance. Multiple instances may share a <see cref="Wire"/> — OpenCode
/// Zen and OpenCode Go, or direct Anthropic and a Vertex account, all enter on the same path but
/// reach different upstreams, so policy keys on the instance, not the wire.
/// </summary>
public sealed class GageProvider : AggregateRoot<string>
{
    /// <summary>Human-readable name shown on the admin cards.</summary>
    public string DisplayName { get; init; } = "";
    /// <summary>
    /// The wire picks the fallback path. For example, UpstreamPath "v2/chat" resolves to
    /// "/v2/chat", while null, "" or "  " resolve to the wire's canonical path. Only a missing
    /// leading slash is added; nothing is trimmed.
    /// </summary>
    public GageWire Wire { get; init; }
    /// <summary>Base URL as supplied by the admin.</summary>
    public string Endpoint { get; init; } = "";
    /// <summary>
    /// Path the caller must request against Pulse on this instance's dedicated listener. Set by
    /// the operator to split instances that share a wire; when unset or blank, <see cref="Wire"/>'s
    /// canonical path is assumed, so existing instances route unchanged.
    /// </summary>
    public string? UpstreamPath { get; init; }
    /// <summary><see cref="UpstreamPath"/> with the canonical fallback applied and a leading slash guaranteed.</summary>
    public string ResolvedUpstreamPath => string.IsNullOrWhiteSpace( UpstreamPath )
        ? Wire.CanonicalPath()
        : (UpstreamPath.StartsWith( '/' ) ? UpstreamPath : $"/{UpstreamPath}");
    /// <summary>
    /// Holds the upstream credential in plain text on the aggregate.
    /// </summary>
    public string ApiKey { get; init; } = "";
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// Each model here becomes the "{Id}/{model.Id}" handle in GageModelIndex, so renaming the
    /// provider Id or a model Id changes its handle.
    /// </summary>
    public IReadOnlyList<LogicalModel> Models { get; init; } = [];

    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}
