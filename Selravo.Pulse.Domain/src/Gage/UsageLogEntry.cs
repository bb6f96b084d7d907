namespace Selravo.Pulse.Domain.Gage;

/// <summary>One proxied request as recorded by the system-wide usage panel.</summary>
public sealed class UsageLogEntry
{
    /// <summary>
    /// Records the time the request was proxied; each entry keeps its charges beside it so the
    /// usage panel can show them together.
    /// </summary>
    public DateTime Timestamp { get; init; }
    public required string ClientId { get; init; }
    /// <summary>Null for client-credentials tokens and any caller without a subject.</summary>
    public string? UserId { get; init; }
    /// <summary>The logical model id as the caller asked for it.</summary>
    public required string Model { get; init; }
    /// <summary>
    /// When Estimated is true, these token counts are estimates rather than upstream figures.
    /// </summary>
    public long PromptTokens { get; init; }
    public long OutputTokens { get; init; }
    public long CacheReadTokens { get; init; }
    public long CacheCreationTokens { get; init; }
    /// <summary>True when the upstream stream ended before its usage block arrived and tokens were estimated.</summary>
    public bool Estimated { get; init; }
    /// <summary>The upstream response status, 0 when the request never reached a response (cancelled, or no upstream).</summary>
    public int Status { get; init; }
    /// <summary>The usage charges queued for this request.</summary>
    public IReadOnlyList<UsageCharge> Charges { get; init; } = [];
}
