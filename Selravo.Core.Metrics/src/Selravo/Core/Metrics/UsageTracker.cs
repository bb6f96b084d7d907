using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Selravo.Core.Metrics;

/// <summary>
/// In-memory usage counter that mirrors an external source without asking it on every read.
///
/// <para>Call sites bump it via <see cref="Increment"/>, a startup run calls <see cref="Seed"/>, and a
/// reconcile against the real source calls <see cref="Reconcile"/>. A lost edge drifts the value; the
/// reconcile brings it back.</para>
///
/// <para><b>Thread safety.</b> The dictionary makes every operation atomic on its own. Increments do not need
/// to be under a lock.</para>
/// </summary>
public sealed class UsageTracker : IUsageTracker
{
    /// <summary>
    /// Keys are compared ordinally, so metric names differing only in case are separate counters.
    /// </summary>
    private readonly ConcurrentDictionary<string, MetricUsage> _values;
    private readonly ConcurrentDictionary<string, Subscribers> _subscribers;
    private readonly TimeProvider _time;
    private readonly ILogger _log;

    /// <param name="timeProvider">Injectable clock; defaults to <see cref="TimeProvider.System"/>.</param>
    /// <param name="logger">
    /// Optional. Without it a throwing subscriber is skipped with no trace.
    /// </param>
    public UsageTracker(TimeProvider timeProvider = null, ILogger<UsageTracker> logger = null)
    {
        _values = new(StringComparer.Ordinal);
        _subscribers = new(StringComparer.Ordinal);
        _time = timeProvider ?? TimeProvider.System;
        _log = logger ?? NullLogger<UsageTracker>.Instance;
    }

    /// <inheritdoc/>
    public double? Current(string metric)
    {
        ArgumentException.ThrowIfNullOrEmpty(metric);
        return _values.TryGetValue(metric, out var usage) ? usage.Value : null;
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<string, MetricUsage> Snapshot() =>
        new Dictionary<string, MetricUsage>(_values, StringComparer.Ordinal);

    /// <inheritdoc/>
    public void Increment(string metric, double by = 1)
    {
        ArgumentException.ThrowIfNullOrEmpty(metric);
        // Skipping a zero step means a zero increment never creates the metric and never notifies
        // subscribers.
        if (by == 0)
        {
            return;
        }

        // AddOrUpdate makes this atomic: two concurrent increments cannot both lose.
        var usage = _values.AddOrUpdate(
            metric,
            _ => New(metric, by, UsageOrigin.Mutated),
            (_, existing) => existing with
            {
                Value = existing.Value + by,
                UpdatedAt = _time.GetUtcNow(),
                Origin = UsageOrigin.Mutated,
            });

        // Runs outside AddOrUpdate, so under contention two notifications may arrive in a
        // different order than the values they carry.
        Notify(usage);
    }

    /// <inheritdoc/>
    public void Seed(string metric, double value) => SetTo(metric, value, UsageOrigin.Seeded);

    /// <inheritdoc/>
    public bool Remove(string metric)
    {
        ArgumentException.ThrowIfNullOrEmpty(metric);
        // Subscribers are kept after removal; a later Increment or set on the same name notifies
        // them again.
        return _values.TryRemove(metric, out _);
    }

    /// <inheritdoc/>
    public void Reconcile(string metric, double value) => SetTo(metric, value, UsageOrigin.Reconciled);

    /// <inheritdoc/>
    public IDisposable Subscribe(string metric, Action<MetricUsage> onChanged)
    {
        ArgumentException.ThrowIfNullOrEmpty(metric);
        ArgumentNullException.ThrowIfNull(onChanged);

        // A metric's subscriber list is created on first subscribe and never removed, even when
        // its last handler unsubscribes.
        return _subscribers.GetOrAdd(metric, _ => new()).Add(onChanged);
    }

    private void SetTo(string metric, double value, UsageOrigin origin)
    {
        ArgumentException.ThrowIfNullOrEmpty(metric);

        // A reconcile that finds the value already right should not re-fire.
        if (_values.TryGetValue(metric, out var existing) && existing.Value == value)
        {
            return;
        }

        var usage = New(metric, value, origin);
        // Replaces the whole record, so UpdatedAt and Origin always reflect this set, not the
        // earlier change.
        _values[metric] = usage;
        Notify(usage);
    }

    private MetricUsage New(string metric, double value, UsageOrigin origin) => new(
        Metric: metric,
        Value: value,
        UpdatedAt: _time.GetUtcNow(),
        Origin: origin);

    private void Notify(MetricUsage usage)
    {
        if (!_subscribers.TryGetValue(usage.Metric, out var subscribers))
        {
            return;
        }

        // Takes one array reference; handlers added or removed during this loop take effect from
        // the next notification.
        foreach (var handler in subscribers.Current)
        {
            try
            {
                handler(usage);
            }
            catch (Exception ex)
            {
                // One bad subscriber must not stop the rest, and must not fail the tracked operation:
                // the counter itself has already moved.
                _log.LogWarning(ex,
                    "A '{Metric}' usage subscriber threw and was skipped: {Error}", usage.Metric, ex.Message);
            }
        }
    }

    /// <summary>
    /// Copy-on-write subscriber list. Readers take no lock, and a handler unsubscribing from inside its own
    /// notification cannot invalidate the enumeration.
    /// </summary>
    private sealed class Subscribers
    {
        private readonly object _gate = new();
        private Action<MetricUsage>[] _handlers = [];

        /// <summary>The current handlers, as an array the caller may enumerate while handlers (un)subscribe.</summary>
        public Action<MetricUsage>[] Current => _handlers;

        public IDisposable Add(Action<MetricUsage> handler)
        {
            lock (_gate)
            {
                // Builds a new array instead of mutating the old one, so any enumeration already
                // holding the previous array is unaffected.
                _handlers = [.. _handlers, handler];
            }

            return new Subscription(this, handler);
        }

        private void Remove(Action<MetricUsage> handler)
        {
            lock (_gate)
            {
                // IndexOf removes only the first match, so a handler subscribed twice needs both
                // subscriptions disposed.
                var index = Array.IndexOf(_handlers, handler);
                if (index < 0)
                {
                    return;
                }

                _handlers = [.. _handlers[..index], .. _handlers[(index + 1)..]];
            }
        }

        private sealed class Subscription(Subscribers owner, Action<MetricUsage> handler) : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                // Set before removal so a second Dispose is a no-op; the flag is not synchronised
                // across threads.
                _disposed = true;
                owner.Remove(handler);
            }
        }
    }
}
