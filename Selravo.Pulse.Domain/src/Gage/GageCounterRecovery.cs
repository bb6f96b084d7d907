using System.Linq;

namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// Recovery of the counter snapshot by usage-log replay: entries written after the snapshot's
/// <see cref="GageCounterSnapshot.FlushedAt"/> are re-applied to the counters in timestamp order.
/// </summary>
public static class GageCounterRecovery
{
    /// <summary>
    /// Replay every charge in <paramref name="entries"/> matching <paramref name="scope"/> recorded
    /// after <paramref name="snapshot"/>'s flush instant, applying each through
    /// <c>WindowCounter.Add</c>. The snapshot is returned with its flush instant unchanged.
    /// </summary>
    /// <param name="snapshot">The base snapshot of the replay.</param>
    /// <param name="entries">The usage log entries to replay.</param>
    /// <param name="scope">The usage scope whose charges are replayed.</param>
    public static GageCounterSnapshot Recover(
        GageCounterSnapshot snapshot,
        IEnumerable<UsageLogEntry> entries,
        UsageScope scope)
    {
        // The inner dictionaries are copied so that replay never changes the caller's snapshot;
        // the WindowCounter values are structs.
        Dictionary<string, Dictionary<string, WindowCounter>> counters = snapshot.Counters
            .ToDictionary(byScope => byScope.Key, byScope => new Dictionary<string, WindowCounter>(byScope.Value));

        // Only entries strictly after FlushedAt are replayed, since those at or before it are
        // already counted; timestamp order matters because Add is given each entry's time.
        foreach (UsageLogEntry entry in entries
            .Where(e => e.Timestamp > snapshot.FlushedAt)
            .OrderBy(e => e.Timestamp))
        {
            // Charges for other scopes are skipped, so a separate call is needed for each scope.
            foreach (UsageCharge charge in entry.Charges.Where(c => c.Scope == scope))
            {
                Dictionary<string, WindowCounter> byMetric;
                if (!counters.TryGetValue(charge.ScopeId, out byMetric))
                {
                    byMetric = new Dictionary<string, WindowCounter>();
                    counters[charge.ScopeId] = byMetric;
                }

                WindowCounter existing;
                // A missing metric leaves existing as the default WindowCounter, so the first
                // charge starts from an empty counter.
                byMetric.TryGetValue(charge.MetricKey, out existing);
                byMetric[charge.MetricKey] = existing.Add(charge.Amount, charge.Window, entry.Timestamp);
            }
        }

        // FlushedAt stays the same, so running this again on the result with the same log would
        // count the charges twice.
        return new GageCounterSnapshot
        {
            FlushedAt = snapshot.FlushedAt,
            Counters = counters
        };
    }
}
