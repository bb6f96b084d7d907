namespace Selravo.Pulse.Shared.Gage;

/// <summary>One gage LLM usage record. Mirrors the gage <c>UsageLog</c> row and
/// the attestation shape field-for-field, so a batch serializes to the contract's
/// JSON by field name alone. <c>Timestamp</c> is per-second UTC. <c>Status</c> is
/// the HTTP result code (2xx/4xx/5xx).</summary>
public sealed record UsageLogEntryDto(
    DateTime Timestamp,
    string ClientId,
    string UserId,
    string Model,
    long PromptTokens,
    long OutputTokens,
    int Status,
    long CacheReadTokens = 0,
    bool Estimated = false);
