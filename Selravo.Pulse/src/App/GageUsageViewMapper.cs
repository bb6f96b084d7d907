using System.Linq;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Presentation.Mapping.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.App;

/// <summary>
/// Read-side composer producing the gage usage-log <see cref="GageUsageView"/> read model from a
/// filtered usage feed: maps the skip/take page through <see cref="GageUsageDtoMapper.ToDto"/>,
/// aggregates the filtered totals, the by-model rollup (token-desc / model-asc) and the by-client
/// rollup (token-desc / client-asc).
/// </summary>
public static class GageUsageViewMapper
{
    /// <summary>
    /// Totals and rollups cover the whole filtered list, not the page; skip past the end yields an
    /// empty page with unchanged totals.
    /// </summary>
    public static GageUsageView Map(
        IReadOnlyList<UsageLogEntry> filtered,
        int skip,
        int take)
    {
        // Skip and take apply in the order of the filtered list, so callers must sort it first for
        // stable paging.
        var logPage = filtered
            .Skip(skip)
            .Take(take)
            .Select(GageUsageDtoMapper.ToDto)
            .ToList();

        // Total is counted per entry as prompt plus output, so it always equals the sum of the two
        // columns.
        var filteredTotals = new GageUsageTotals(
            filtered.Count,
            filtered.Sum(e => e.PromptTokens),
            filtered.Sum(e => e.OutputTokens),
            filtered.Sum(e => e.PromptTokens + e.OutputTokens));

        // Ties on total tokens fall back to ordinal model order, keeping the list stable across
        // calls, e.g. "B" before "a".
        var perModelFiltered = filtered
            .GroupBy(e => e.Model)
            .Select(g => new GageUsageModelRollup(
                g.Key,
                g.Count(),
                g.Sum(e => e.PromptTokens),
                g.Sum(e => e.OutputTokens),
                g.Sum(e => e.PromptTokens + e.OutputTokens)))
            .OrderByDescending(m => m.TotalTokens)
            .ThenBy(m => m.Model, System.StringComparer.Ordinal)
            .ToList();

        // Same ordering rule as models: token-descending, then ordinal client id.
        var perClientFiltered = filtered
            .GroupBy(e => e.ClientId)
            .Select(g => new GageUsageClientRollup(
                g.Key,
                g.Count(),
                g.Sum(e => e.PromptTokens),
                g.Sum(e => e.OutputTokens),
                g.Sum(e => e.PromptTokens + e.OutputTokens)))
            .OrderByDescending(c => c.TotalTokens)
            .ThenBy(c => c.ClientId, System.StringComparer.Ordinal)
            .ToList();

        return new GageUsageView(logPage, filtered.Count, filteredTotals, perModelFiltered, perClientFiltered);
    }
}
