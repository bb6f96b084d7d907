using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// The single in-memory counter manager. Both counter scopes — <see cref="UsageScope.Client"/> and
/// <see cref="UsageScope.User"/> — live here, in one shared structure.
///
/// Counters are keyed by (scope, scope-id) holding a map of metric-key → <see cref="WindowCounter"/>.
/// Metrics without a window use a window equal to <see cref="TimeSpan.MaxValue"/>, so lifetime and
/// windowed metrics share one counting path.
///
/// State is guarded by a single lock — counter updates are cheap and charges are serialised.
/// <see cref="Snapshot"/>/<see cref="Restore"/> are the persistence surface; the manager itself knows
/// nothing about the file format or the usage log.
/// </summary>
public sealed class GageCounterManager
{
    private readonly object _gate = new();
    private readonly Dictionary<UsageScope, Dictionary<string, Dictionary<string, WindowCounter>>> _counters = new();

    /// <summary>
    /// Applies <paramref name="amount"/> units of charge against all <paramref name="layers"/> atomically:
    /// every layer's policy is evaluated against its counter, and only if no layer blocks does any counter
    /// advance. A charge blocked by any layer advances no counter at all.
    /// </summary>
    public GageChargeResult Charge(
        (UsageScope Scope, string ScopeId, ResolvedPolicy Policy)[] layers,
        double amount,
        DateTime now)
    {
        lock (_gate)
        {
            // First pass: evaluate everything without mutating state.
            var evaluations = new List<(UsageScope Scope, string ScopeId, string Key, WindowCounter Counter, EnforcementOutcome Outcome, TimeSpan Window)>();
            foreach (var (scope, scopeId, policy) in layers)
            {
                foreach (var (key, metric) in policy.Metrics)
                {
                    // A missing counter evaluates as WindowCounter.Empty and is only created in
                    // the commit pass, so a blocked charge leaves no new entries behind.
                    var counter = GetCounter(scope, scopeId, key);
                    var result = metric.Evaluate(counter, amount, now);
                    // The counter recorded is the post-charge value returned by Evaluate, not the
                    // stored one, so the commit pass writes it back without evaluating again.
                    evaluations.Add((scope, scopeId, key, result.Counter, result.Outcome, metric.Window ?? TimeSpan.MaxValue));
                }
            }

            // A charge blocked by *any* layer blocks the whole event. Retry-After is the longest wait across
            // the breached metrics; metrics without a window report no wait.
            var breached = evaluations.Where(e => e.Outcome == EnforcementOutcome.Blocked).ToList();
            if (breached.Count > 0)
            {
                // Every breached metric here has a window or reports 0, so a block caused only by
                // lifetime metrics yields a Retry-After of 0; the list is non-empty, so Max never
                // throws.
                int retryAfter = breached.Max(b => RetryAfterSeconds(b.Counter, b.Window, now));
                return new GageChargeResult(EnforcementOutcome.Blocked, Array.Empty<UsageCharge>(), retryAfter);
            }

            // Second pass: commit — advance every evaluated metric, silent or over-limit.
            var charges = new List<UsageCharge>(evaluations.Count);
            // Commit runs only after every layer passed; since it happens under the same lock as
            // evaluation, no other charge can move a counter between the two passes.
            foreach (var (scope, scopeId, key, counter, _, window) in evaluations)
            {
                SetCounter(scope, scopeId, key, counter);
                charges.Add(new UsageCharge
                {
                    Scope = scope,
                    ScopeId = scopeId,
                    MetricKey = key,
                    Amount = amount,
                    Window = window,
                });
            }

            // OverLimit on any metric marks the whole charge OverLimit, but it is still counted;
            // only Blocked stops counting.
            var outcome = evaluations.Any(e => e.Outcome == EnforcementOutcome.Throttled)
                ? EnforcementOutcome.Throttled
                : EnforcementOutcome.Allowed;
            return new GageChargeResult(outcome, charges, 0);
        }
    }

    /// <summary>Copies out the complete counter state for one scope — persistence input only.</summary>
    public GageCounterSnapshot Snapshot(UsageScope scope, DateTime flushedAt)
    {
        lock (_gate)
        {
            var copy = new Dictionary<string, Dictionary<string, WindowCounter>>();
            if (_counters.TryGetValue(scope, out var byId))
            {
                foreach (var (id, byKey) in byId)
                {
                    // Each scope-id's inner map is copied so later charges cannot change a
                    // snapshot being saved; WindowCounter values are shared as they are.
                    copy[id] = new Dictionary<string, WindowCounter>(byKey);
                }
            }

            return new GageCounterSnapshot { FlushedAt = flushedAt, Counters = copy };
        }
    }

    /// <summary>Replaces the counter state for one scope — recovery only, on startup.</summary>
    public void Restore(UsageScope scope, GageCounterSnapshot snapshot)
    {
        lock (_gate)
        {
            var byId = new Dictionary<string, Dictionary<string, WindowCounter>>();
            foreach (var (id, byKey) in snapshot.Counters)
            {
                // Restore copies the inner maps, so the snapshot object can be discarded or reused
                // by the caller without touching live state.
                byId[id] = new Dictionary<string, WindowCounter>(byKey);
            }

            // Replaces the whole scope, dropping any counters charged before recovery ran for that
            // scope.
            _counters[scope] = byId;
        }
    }

    private WindowCounter GetCounter(UsageScope scope, string scopeId, string key)
    {
        if (_counters.TryGetValue(scope, out var byId) &&
            byId.TryGetValue(scopeId, out var byKey) &&
            byKey.TryGetValue(key, out var counter))
        {
            return counter;
        }

        return WindowCounter.Empty;
    }

    private void SetCounter(UsageScope scope, string scopeId, string key, WindowCounter counter)
    {
        if (!_counters.TryGetValue(scope, out var byId))
        {
            // Created lazily on first commit, so an untouched scope has no entry and snapshots of
            // it are empty.
            _counters[scope] = byId = new Dictionary<string, Dictionary<string, WindowCounter>>();
        }

        if (!byId.TryGetValue(scopeId, out var byKey))
        {
            byId[scopeId] = byKey = new Dictionary<string, WindowCounter>();
        }

        byKey[key] = counter;
    }

    /// <summary>
    /// Retry-After for a blocked windowed metric: when its window closes, at least one second. Metrics
    /// without a window (<see cref="TimeSpan.MaxValue"/>) report 0 — there is no window-close moment to
    /// wait for.
    /// </summary>
    private static int RetryAfterSeconds(WindowCounter counter, TimeSpan window, DateTime now)
    {
        if (window == TimeSpan.MaxValue)
        {
            return 0;
        }

        // Example: window 60s, WindowStart 12:00:00, now 12:00:42.3 gives 17.7s, rounded up to 18;
        // a window that has already closed still reports 1.
        var remaining = (counter.WindowStart + window - now).TotalSeconds;
        return Math.Max((int)Math.Ceiling(remaining), 1);
    }
}
