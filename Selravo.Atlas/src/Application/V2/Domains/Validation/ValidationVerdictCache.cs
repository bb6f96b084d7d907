using System.Collections.Concurrent;

namespace Selravo.Atlas.Application.V2.Domains.Validation;

/// <summary>
/// In-memory verdict cache keyed by (branch, domain, sha). The SHA changes on every commit, so a
/// key hit is always for an exact def set. Only connector-touched verdicts age out. Entries are
/// lost on restart.
/// </summary>
public sealed class ValidationVerdictCache : IValidationVerdictCache
{
    /// <summary>
    /// Hard cap on retained verdicts. Eviction is OLDEST-first by
    /// <see cref="ValidationVerdict.ComputedAt"/> (the last set, not a true LRU) and runs at write
    /// time only. The bound is soft: concurrent creating writes may overshoot until the next
    /// creation prunes back down.
    /// </summary>
    public const int MaxEntries = 256;

    /// <summary>
    /// Freshness window for connector-touched verdicts. Verdicts without connectors are
    /// unaffected.
    /// </summary>
    public static readonly TimeSpan SourcedVerdictFreshness = TimeSpan.FromSeconds(60);

    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<(string Branch, string Domain, string Sha), ValidationVerdict> _entries =
        new ConcurrentDictionary<(string Branch, string Domain, string Sha), ValidationVerdict>();

    // Serializes ONLY the prune, keeping creating Sets lock-free against one another.
    private readonly object _pruneLock = new object();

    public ValidationVerdictCache(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    public bool TryGet(string branch, string domain, string sha, out ValidationVerdict? verdict)
    {
        var key = (branch, domain, sha);

        // A missing key and an expired entry both return false with a null verdict.
        if (!_entries.TryGetValue(key, out var hit))
        {
            verdict = null;
            return false;
        }

        // Connector-touched verdicts honor the freshness window: past it the entry counts as a
        // miss and is dropped, so the caller re-validates live. Repo-only verdicts never age out.
        if (hit.TouchedConnectors && _time.GetUtcNow() - hit.ComputedAt > SourcedVerdictFreshness)
        {
            // Removing on read means an expired entry is never served again, even if no Set
            // arrives to prune it.
            _entries.TryRemove(key, out _);
            verdict = null;

            return false;
        }

        verdict = hit;

        return true;
    }

    public void Set(string branch, string domain, string sha, ValidationVerdict verdict)
    {
        // Always stamp the cache's own clock.
        var stamped = verdict with { ComputedAt = _time.GetUtcNow() };

        // Overwriting an existing key leaves the count unchanged, so only new keys can push past
        // MaxEntries.
        _entries[(branch, domain, sha)] = stamped;

        if (_entries.Count <= MaxEntries)
        {
            return;
        }

        // One pruner at a time; creating Sets stay concurrent with each other and with
        // lock-free reads. The bound is soft (the count is checked UNLOCKED first).
        lock (_pruneLock)
        {
            // Example: with 259 entries and a cap of 256, the excess is 3 and the three oldest are
            // removed.
            var excess = _entries.Count - MaxEntries; // fresh count under the lock

            if (excess <= 0)
            {
                return; // A concurrent Set already pruned us back under the cap.
            }

            // Snapshot the oldest-by-last-set entries; a remove of a key that is already gone
            // is skipped.
            foreach (var stale in _entries
                .OrderBy(kv => kv.Value.ComputedAt)
                .Take(excess)
                .Select(kv => kv.Key)
                .ToArray())
            {
                _entries.TryRemove(stale, out _);
            }
        }
    }
}
