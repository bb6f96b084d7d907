using System.Collections.Concurrent;

namespace Selravo.Starter;

/// <summary>
/// The crash-loop ladder of each supervised service. Every start attempt is noted; an exit (or a
/// failed spawn) within <see cref="QuickExitWindow"/> of its start counts one step up the ladder,
/// a later exit starts the count again at one. At <see cref="SuspendAfter"/> quick exits in a row
/// the service is suspended until its supervision is reset (manual restart or disable).
/// </summary>
public sealed class SupervisionTracker
{
    public const int SuspendAfter = 5;
    public static readonly TimeSpan QuickExitWindow = TimeSpan.FromSeconds(60);

    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    private sealed class Entry
    {
        public DateTimeOffset? LastStartUtc;
        public int QuickExits;
        public bool Suspended;
    }

    public SupervisionTracker(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    public void RecordStartAttempt(string serviceId)
    {
        var entry = _entries.GetOrAdd(serviceId, _ => new Entry());
        lock (entry)
            entry.LastStartUtc = _time.GetUtcNow();
    }

    /// <summary>Counts an exit; returns true when it suspends the service.</summary>
    public bool RecordExit(string serviceId)
    {
        var entry = _entries.GetOrAdd(serviceId, _ => new Entry());
        lock (entry)
        {
            var quick = entry.LastStartUtc is { } started && _time.GetUtcNow() - started < QuickExitWindow;
            entry.QuickExits = quick ? entry.QuickExits + 1 : 1;
            if (entry.QuickExits >= SuspendAfter)
                entry.Suspended = true;
            return entry.Suspended;
        }
    }

    public bool IsSuspended(string serviceId) =>
        _entries.TryGetValue(serviceId, out var entry) && entry.Suspended;

    public DateTimeOffset? LastStartTimeUtc(string serviceId) =>
        _entries.TryGetValue(serviceId, out var entry) ? entry.LastStartUtc : null;

    /// <summary>A fresh boot: clears the exit count and any suspension.</summary>
    public void ResetSupervision(string serviceId)
    {
        if (_entries.TryGetValue(serviceId, out var entry))
            lock (entry)
            {
                entry.QuickExits = 0;
                entry.Suspended = false;
            }
    }
}
