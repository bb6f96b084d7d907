using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selravo.Core.Domain.Storage;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Counts enforcement subjects currently throttled:
/// one per scope instance on which at least one <c>Throttle</c>-policy
/// metric is over its budget in the current window.
/// </summary>
public static class GageThrottleReader
{
    /// <summary>Counts the subjects that are throttled.</summary>
    public static int CountThrottled(IReadOnlyList<GageThrottleSubject> subjects, DateTime now)
    {
        var throttled = 0;
        foreach (var subject in subjects)
        {
            if (IsThrottled(subject, now))
            {
                throttled++;
            }
        }

        return throttled;
    }
    private static bool IsThrottled(GageThrottleSubject subject, DateTime now)
    {
        // Only Throttle-policy metrics with a limit count; other policies never mark a subject
        // throttled here.
        foreach (var (name, metric) in subject.Policy.Metrics)
        {
            if (metric.Policy != EnforcementPolicy.Throttle || metric.IsUnlimited)
            {
                continue;
            }

            // A metric with no counter is evaluated against an empty window, so a budget can still
            // throttle at zero usage.
            var counter = subject.Counters.TryGetValue(name, out var c)
                ? c
                : WindowCounter.Empty;

            // Evaluated with 0 extra tokens: this reports the current state and charges nothing.
            if (metric.Evaluate(counter, 0, now).Outcome == EnforcementOutcome.Throttled)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads the subjects for the throttle gauge. Enumerates the active
    /// scope instances (those with in-memory counters), resolves each
    /// one's effective policy from its override and the <c>[default]</c>
    /// policy, and pairs it with its counters. Best-effort and advisory.
    /// </summary>
    public static async Task<IReadOnlyList<GageThrottleSubject>> ReadSubjectsAsync(
        GageCounterManager counters,
        IPulse pulse,
        DateTime now)
    {
        var subjects = new List<GageThrottleSubject>();

        await AddScopeAsync(subjects, counters, UsageScope.Client, pulse.GageClientPolicies,
            static () => new GageClientPolicy { Id = "[default]" }, now);
        await AddScopeAsync(subjects, counters, UsageScope.User, pulse.GageUserPolicies,
            static () => new GageUserPolicy { Id = "[default]" }, now);

        return subjects;
    }

    // Scopes without counter state (never written, or fully swept) carry no
    // throttle signal and are skipped without touching storage.
    private static async Task AddScopeAsync<TPolicy>(
        List<GageThrottleSubject> subjects,
        GageCounterManager counters,
        UsageScope scope,
        IStorage<TPolicy, string> storage,
        Func<TPolicy> emptyDefault,
        DateTime now)
        where TPolicy : GagePolicy
    {
        // One snapshot per scope gives a consistent set of ids for this pass.
        var snapshot = counters.Snapshot(scope, now);
        if (snapshot.Counters.Count == 0)
        {
            return;
        }

        // Every subject of a scope shares one default; when storage has no "[default]" an empty
        // policy keeps resolution working.
        var defaults = await storage.GetAsync("[default]") ?? emptyDefault();
        foreach (var (scopeId, byMetric) in snapshot.Counters)
        {
            // A null override leaves the resolver to use the default alone.
            var policy = await storage.GetAsync(scopeId);
            subjects.Add(new GageThrottleSubject(
                scope,
                scopeId,
                GagePolicyResolver.Resolve(defaults, policy),
                byMetric));
        }
    }
}
