using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Presentation.Mapping.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.App;

/// <summary>
/// Builds the public portal's <c>/me/gage</c> view (<see cref="GageMeView"/> — aggregated from
/// the caller's own <i>usage rows</i> only) from a resolved policy + pre-filtered usage log entries.
/// </summary>
public static class GageMeViewMapper
{
    public const int RecentLimit = 20;

    public static GageMeView Map(
        string userId,
        ResolvedPolicy policy,
        IReadOnlyList<UsageLogEntry> callerEntries,
        DateTime now)
    {
        // Totals span every entry passed in, regardless of any quota window. An empty list yields
        // all zeros.
        var totals = new GageUsageTotals(
            Requests: callerEntries.Count,
            PromptTokens: callerEntries.Sum(e => e.PromptTokens),
            OutputTokens: callerEntries.Sum(e => e.OutputTokens),
            TotalTokens: callerEntries.Sum(e => e.PromptTokens + e.OutputTokens));

        // Meters are sorted by metric key with ordinal comparison so the order stays stable across
        // requests and cultures. The configuration dictionary below keeps no such order.
        var meters = policy.Metrics
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new GageQuotaMeter(
                kv.Key,
                UsedWithinWindow(callerEntries, kv.Value.Window, now),
                kv.Value.Limit,
                kv.Value.Window,
                kv.Value.Policy,
                Unlimited: kv.Value.Limit < 0))
            .ToList();

        // Recent rows keep the order of the caller's entries, so this is the newest only if the
        // entries arrive newest-first. Fewer than RecentLimit entries simply yields them all.
        var recent = callerEntries
            .Take(RecentLimit)
            .Select(GageUsageDtoMapper.ToDto)
            .ToList();

        // The effective policy is resolved from the layers, not stored, so it has no timestamps.
        var configuration = new GagePolicyDto(
            Id: userId,
            Metrics: policy.Metrics.ToDictionary(
                kv => kv.Key,
                kv => new MetricLimitDto(kv.Value.Limit, kv.Value.Window, kv.Value.Policy)),
            AllowedModels: policy.AllowedModels,
            CreatedAt: default,
            UpdatedAt: default);

        return new GageMeView(
            UserId: userId,
            Policy: configuration,
            Totals: totals,
            Quotas: meters,
            Recent: recent);
    }

    /// <summary>
    /// Token usage attributed to entries within the current window (<c>now - window</c>
    /// cutoff). A null window means all of the caller's usage counts against it.
    /// </summary>
    private static long UsedWithinWindow(
        IReadOnlyList<UsageLogEntry> entries,
        TimeSpan? window,
        DateTime now)
    {
        // With no window, usage equals the lifetime total.
        if (window is null)
        {
            return entries.Sum(e => e.PromptTokens + e.OutputTokens);
        }

        var since = now - window.Value;
        // Entries stamped exactly at the cutoff still count. For example, a 1-hour window with now
        // at 12:00 counts an entry stamped at 11:00.
        return entries.Where(e => e.Timestamp >= since).Sum(e => e.PromptTokens + e.OutputTokens);
    }
}
