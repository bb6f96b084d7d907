using System.Collections.Concurrent;
using Selravo.Connect.Abstractions;

namespace Selravo.Connect.Activity;

public sealed record RouteEmit(string Path, string Kind, int RowCount, long LatencyMs, DateTimeOffset At);

public sealed record RouteSummary(string Path, long MessageCount, long RowCount, long ErrorCount, DateTimeOffset? LastAt);
public sealed record RouteActivity(RouteSummary Summary, IReadOnlyList<RouteEmit> Recent);

/// <summary>
/// Tracks activity for individual routes (data paths). Pushes are recorded per
/// subscription through <see cref="RecordPush"/>; pulls are recorded by path
/// through <see cref="RecordPull"/>.
///
/// All state is in-memory. A subscription id is mapped back to its parent
/// route via <see cref="RegisterSubscription"/> and removed again via
/// <see cref="UnregisterSubscription"/>.
/// </summary>
public sealed class RouteActivityStore
{
    private readonly ConcurrentDictionary<Guid, string>             _pathBySubscription = new();
    private readonly ConcurrentDictionary<string, Counters>         _counters           =
        new(StringComparer.Ordinal);

    // Ring buffer: last 200 messages across all routes. Readers filter by
    // route path, so the buffer is shared but each snapshot is scoped.
    private readonly ConcurrentQueue<RouteEmit> _ring = new();
    private const int RingCapacity = 200;
    private const int DefaultTail = 100;

    public void RegisterSubscription(Guid subscriptionId, string path)
    {
        _pathBySubscription[subscriptionId] = path;
    }

    public void UnregisterSubscription(Guid subscriptionId)
    {
        _pathBySubscription.TryRemove(subscriptionId, out _);
    }

    public void RecordPush(Guid subscriptionId, int rowCount, string kind, long asOfT)
    {
        // Pushes for a subscription that was never registered, or was already unregistered, are
        // dropped without counting.
        if (!_pathBySubscription.TryGetValue(subscriptionId, out var path)) return;
        var at = DateTimeOffset.UtcNow;
        // Diff asOfT against the wall clock as a rough proxy for how long
        // the data sat before being pushed.
        var latencyMs = asOfT > 0
            ? Math.Max(0, (at.UtcTicks - asOfT) / TimeSpan.TicksPerMillisecond)
            : 0;
        Record(path, kind, rowCount, latencyMs, at);
    }

    public void RecordPull(string path, int rowCount, long serveMs)
    {
        Record(path, "Pull", rowCount, serveMs, DateTimeOffset.UtcNow);
    }

    public void RecordError(Guid subscriptionId)
    {
        if (_pathBySubscription.TryGetValue(subscriptionId, out var path))
            CountersFor(path).Bump(messages: 0, rows: 0, error: true, atTicks: 0);
    }

    private void Record(string path, string kind, int rowCount, long latencyMs, DateTimeOffset at)
    {
        CountersFor(path).Bump(messages: 1, rows: rowCount, error: false, atTicks: at.UtcTicks);
        _ring.Enqueue(new RouteEmit(path, kind, rowCount, latencyMs, at));
        // Trims from the oldest end until at most 200 entries remain. Concurrent writers can each
        // enqueue before trimming, so the count may briefly exceed the cap.
        while (_ring.Count > RingCapacity && _ring.TryDequeue(out _)) { }
    }

    private Counters CountersFor(string path)
        => _counters.GetOrAdd(path, _ => new Counters());

    /// <summary>
    /// Snapshot for a single route — summary numbers + the recent-tail of
    /// matching events from the shared ring. <paramref name="tail"/> is bounded
    /// to a sensible upper limit so a curious client can't pin us.
    /// </summary>
    public RouteActivity GetRoute(string path, int tail = DefaultTail)
    {
        // A zero or negative tail falls back to 100, and larger requests are capped at 200, the
        // ring size. Fewer entries come back when other routes fill the ring.
        var n = tail <= 0 ? DefaultTail : Math.Min(tail, RingCapacity);
        // An unknown path yields all-zero counters without adding an entry.
        var (msgs, rows, errs, lastTicks) = _counters.TryGetValue(path, out var c)
            ? c.Snapshot()
            : (0L, 0L, 0L, 0L);
        var summary = new RouteSummary(
            path, msgs, rows, errs,
            lastTicks > 0 ? new DateTimeOffset(lastTicks, TimeSpan.Zero) : null);

        var recent = _ring
            .ToArray()
            .Where(e => string.Equals(e.Path, path, StringComparison.Ordinal))
            .Reverse()
            .Take(n)
            .ToList();
        return new RouteActivity(summary, recent);
    }

    private sealed class Counters
    {
        private long _messages;
        private long _rows;
        private long _errors;
        private long _lastAtTicks;

        public void Bump(long messages, long rows, bool error, long atTicks)
        {
            if (messages != 0)
            {
                Interlocked.Add(ref _messages, messages);
                // Only message bumps move the last-activity time, so an error alone never changes
                // LastAt.
                Interlocked.Exchange(ref _lastAtTicks, atTicks);
            }
            if (rows != 0) Interlocked.Add(ref _rows, rows);
            if (error)     Interlocked.Increment(ref _errors);
        }

        public (long Messages, long Rows, long Errors, long LastAtTicks) Snapshot()
            => (Interlocked.Read(ref _messages), Interlocked.Read(ref _rows),
                Interlocked.Read(ref _errors),   Interlocked.Read(ref _lastAtTicks));
    }
}
