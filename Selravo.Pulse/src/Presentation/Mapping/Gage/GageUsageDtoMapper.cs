/*
 * Copies a usage log row into its read-surface DTO field by field; nothing is defaulted, computed
 * or dropped.
 */
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Presentation.Mapping.Gage;

/// <summary>Maps a <see cref="UsageLogEntry"/> domain row to its read-surface DTO.</summary>
public static class GageUsageDtoMapper
{
    /// <summary>
    /// Estimated is passed through as stored, not derived from the token counts.
    /// </summary>
    public static UsageLogEntryDto ToDto(UsageLogEntry entry) => new(
        Timestamp: entry.Timestamp,
        ClientId: entry.ClientId,
        UserId: entry.UserId,
        Model: entry.Model,
        PromptTokens: entry.PromptTokens,
        OutputTokens: entry.OutputTokens,
        Status: entry.Status,
        CacheReadTokens: entry.CacheReadTokens,
        Estimated: entry.Estimated);
}
