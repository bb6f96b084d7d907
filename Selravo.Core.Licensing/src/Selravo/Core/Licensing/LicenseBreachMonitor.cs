using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Core.Metrics;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Core.Licensing;

/// <summary>
/// Tracks which licensed metrics are over their entitlement.
/// </summary>
public sealed class LicenseBreachMonitor : ILicenseBreachState, IDisposable
{
    /// <summary>
    /// Ordinal keys: metric names differing only in case are separate breaches.
    /// </summary>
    private readonly ConcurrentDictionary<string, MetricBreach> _breaches = new(StringComparer.Ordinal);
    private readonly string _component;
    private readonly Microsoft.Extensions.Logging.ILogger _log;
    private readonly object _gate = new();
    private readonly ILicenseEvaluator? _evaluator;
    private readonly IReadOnlyList<MetricDescriptor> _entitlements;
    private readonly IUsageTracker _tracker;
    private readonly List<IDisposable> _subscriptions = [];
    private readonly TimeProvider _time;
    /// <summary>
    /// Listener arrays are copy-on-write under _gate, so notification can iterate a snapshot
    /// without holding the lock.
    /// </summary>
    private Action<string, MetricBreach?>[] _listeners = [];
    private Action<HostBreach?>[] _hostListeners = [];
    private HostBreach? _host;
    private bool _started;

    /// <param name="entitlements">
    /// The catalogue of metrics this host's entitlement covers — its own <i>and</i> any nested
    /// component's it meters. Left to its default it is this host's alone, so a caller that has
    /// nothing nested changes nowhere.
    /// </param>
    public LicenseBreachMonitor(
        string component,
        IUsageTracker tracker,
        ILicenseEvaluator? evaluator = null,
        TimeProvider? timeProvider = null,
        Microsoft.Extensions.Logging.ILogger<LicenseBreachMonitor>? logger = null,
        IReadOnlyList<MetricDescriptor>? entitlements = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(component);
        ArgumentNullException.ThrowIfNull(tracker);

        _component = component;
        _tracker = tracker;
        // With no catalogue supplied, only this component's own metrics are watched, and nested
        // components are not.
        _entitlements = entitlements ?? ComponentMetrics.For(component);
        _evaluator = evaluator;
        _time = timeProvider ?? TimeProvider.System;
        _log = logger ?? NullLogger<LicenseBreachMonitor>.Instance;
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, MetricBreach> Breaches =>
        new Dictionary<string, MetricBreach>(_breaches, StringComparer.Ordinal);

    /// <inheritdoc />
    public bool IsBreached(string metric)
    {
        ArgumentException.ThrowIfNullOrEmpty(metric);
        return _breaches.ContainsKey(metric);
    }

    /// <inheritdoc />
    public IDisposable Subscribe(Action<string, MetricBreach?> onChanged)
    {
        ArgumentNullException.ThrowIfNull(onChanged);

        lock (_gate)
        {
            // Builds a new array rather than mutating, so a notification already iterating the old
            // array is not disturbed.
            _listeners = [.. _listeners, onChanged];
        }

        return new Subscription(this, onChanged);
    }

    // ── Host-wide breach, alongside the per-metric one ─────────────────────

    /// <inheritdoc />
    /// <remarks>
    /// Returns null while the licensed grace period has not run out, however far usage has
    /// overshot. That is not a softening — the host is still entitled to everything, so there
    /// is nothing to have breached — but a hard refusal during grace would be a surprise, and
    /// the whole point of granting grace is that it is not one.
    /// </remarks>
    public HostBreach? Host
    {
        get
        {
            lock (_gate)
            {
                return _host;
            }
        }
    }

    /// <inheritdoc />
    public IDisposable SubscribeHost(Action<HostBreach?> onChanged)
    {
        ArgumentNullException.ThrowIfNull(onChanged);

        lock (_gate)
        {
            _hostListeners = [.. _hostListeners, onChanged];
        }

        return new HostSubscription(this, onChanged);
    }

    /// <summary>
    /// Subscribes to every already-constructed tracker and performs the initial assessment.
    /// Idempotent. Not done at construction: a breach met during the constructor could run a
    /// consumer's callbacks before the monitor is fully built.
    /// </summary>
    /// <remarks>
    /// Only catalogue metrics are walked, since only those are licensed — a tracker that has
    /// measured something no entitlement covers has nothing to evaluate. Because the catalogue
    /// covers nested components too, a host sees the trackers of the components nested inside it.
    /// </remarks>
    public void Start()
    {
        lock (_gate)
        {
            // The flag is set even when no evaluator exists, so a second Start never subscribes
            // twice.
            if (_started)
            {
                return;
            }
            _started = true;
        }

        if (_evaluator is null)
        {
            _log.LogDebug(
                "{Component}: no ILicenseEvaluator registered, so standing breach is not tracked.", _component);
            // Without an evaluator, no tracker subscriptions are made, so breaches stay empty and
            // Host stays null for the monitor's lifetime.
            return;
        }

        foreach (MetricDescriptor entitlement in _entitlements)
        {
            // Usage moves between reads, so track it by re-evaluation rather than by snapshotting:
            // the standing breach has to clear the moment measured use stops being over entitlement.
            foreach (string contributor in entitlement.Contributors)
            {
                // Each contributor triggers a recomputation of the whole entitlement's usage, not
                // just the value that changed.
                _subscriptions.Add(_tracker.Subscribe(contributor, _ =>
                {
                    if (EntitlementUsage.Of(entitlement, _tracker) is { } usage)
                    {
                        Reassess(entitlement.Key, usage);
                    }
                }));
            }

            // Assess the current usage once up front.
            if (EntitlementUsage.Of(entitlement, _tracker) is { } usage)
            {
                // Runs after subscribing, so a change arriving between the two is not lost; at
                // worst it is assessed twice.
                Reassess(entitlement.Key, usage);
            }
        }
    }

    private void Reassess(string metric, double usage)
    {
        if (_evaluator is null)
        {
            return;
        }

        LicenseEvaluation result;
        try
        {
            result = _evaluator.Evaluate(metric, usage);
        }
        catch (Exception ex)
        {
            // An evaluator throwing must not stop the host deciding whether to admit the next
            // session; the monitor simply declines to assert a breach it could not work out.
            _log.LogWarning(ex, "{Component}: evaluating '{Metric}' usage {Usage} for breach failed: {Error}",
                _component, metric, usage, ex.Message);
            // Returns without touching existing entries, so an earlier breach stands until a later
            // successful evaluation changes it.
            return;
        }

        if (result.Outcome == LicenseOutcome.Unlicensed)
        {
            // Once grace has ended, the per-metric breach is dropped and reporting moves to the
            // host-wide breach instead.
            if (_breaches.TryRemove(metric, out _))
            {
                Notify(metric, null);
            }

            RaiseHost(result.Reason);
            return;
        }

        // Any outcome other than an ended grace period means the install-wide condition no
        // longer stands, so clear any host-wide breach this monitor had raised.
        ClearHost();

        if (result.Outcome == LicenseOutcome.Within)
        {
            if (_breaches.TryRemove(metric, out MetricBreach cleared))
            {
                _log.LogInformation("{Component}: '{Metric}' is back within its licence at {Usage} (breached since {Since:u}).",
                    _component, metric, usage, cleared.DetectedAt);
                Notify(metric, null);
            }
            return;
        }

        bool existed = _breaches.TryGetValue(metric, out MetricBreach existing);
        string reason = LicenseGate.Describe(metric, usage, result);
        // DetectedAt is carried over from the first detection, so "breached since" keeps the
        // original instant while usage and remaining update.
        _breaches[metric] = new MetricBreach(
            metric, usage, result.Remaining, result.Policy, reason,
            existed ? existing.DetectedAt : _time.GetUtcNow());

        if (existed)
        {
            // Already breached. Re-firing every usage tick would make a busy but
            // over-licensed host spend its time re-logging the one line that matters.
            // The entry above is still refreshed so usage is shown as of now rather
            // than as of first detection.
            return;
        }

        _log.LogWarning("{Component}: '{Metric}' is over its licence - usage {Usage}, remaining {Remaining}, policy {Policy}. {Reason}",
            _component, metric, usage, result.Remaining, result.Policy, reason);

        Notify(metric, _breaches[metric]);
    }

    private void RaiseHost(string reason)
    {
        HostBreach breach;
        lock (_gate)
        {
            // Raised only once while standing; later Unlicensed results neither change the reason
            // nor re-notify.
            if (_host is not null)
            {
                return;
            }

            breach = new HostBreach(reason, _time.GetUtcNow());
            _host = breach;
        }

        _log.LogWarning("{Component}: {Reason}", _component, reason);
        NotifyHost(breach);
    }

    private void ClearHost()
    {
        HostBreach breach;
        lock (_gate)
        {
            if (_host is not { } standing)
            {
                return;
            }

            breach = standing;
            _host = null;
        }

        _log.LogInformation(
            "{Component}: the install-wide licence condition has cleared (standing since {Since:u}).",
            _component, breach.DetectedAt);
        NotifyHost(null);
    }

    private void NotifyHost(HostBreach? breach)
    {
        // Reads the current array reference without the lock; a listener added during this loop is
        // heard from the next change on.
        foreach (Action<HostBreach?> listener in _hostListeners)
        {
            try
            {
                listener(breach);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "An install-wide breach subscriber threw and was skipped: {Error}", ex.Message);
            }
        }
    }

    private void Notify(string metric, MetricBreach? breach)
    {
        foreach (Action<string, MetricBreach?> listener in _listeners)
        {
            try
            {
                listener(metric, breach);
            }
            catch (Exception ex)
            {
                // One throwing consumer (e.g. a UI shutting its dispatcher down) must not stop
                // the others hearing about the change.
                _log.LogWarning(ex, "A '{Metric}' breach subscriber threw and was skipped: {Error}", metric, ex.Message);
            }
        }
    }

    public void Dispose()
    {
        // Removes only the tracker subscriptions; consumer listeners are released only by their
        // own subscription tokens. The list is taken under the lock, so a host that stops twice at
        // once disposes each subscription once.
        IDisposable[] subscriptions;
        lock (_gate)
        {
            subscriptions = [.. _subscriptions];
            _subscriptions.Clear();
        }
        foreach (IDisposable subscription in subscriptions)
        {
            subscription.Dispose();
        }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly LicenseBreachMonitor _owner;
        private readonly Action<string, MetricBreach?> _handler;
        private bool _disposed;

        public Subscription(LicenseBreachMonitor owner, Action<string, MetricBreach?> handler)
        {
            _owner = owner;
            _handler = handler;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // Removes only the first matching occurrence, so a delegate subscribed twice stays
            // registered until its second token is disposed.
            lock (_owner._gate)
            {
                int at = Array.IndexOf(_owner._listeners, _handler);
                if (at >= 0)
                {
                    _owner._listeners = [.. _owner._listeners.AsSpan(..at), .. _owner._listeners.AsSpan(at + 1)];
                }
            }
        }
    }

    private sealed class HostSubscription : IDisposable
    {
        private readonly LicenseBreachMonitor _owner;
        private readonly Action<HostBreach?> _handler;
        private bool _disposed;

        public HostSubscription(LicenseBreachMonitor owner, Action<HostBreach?> handler)
        {
            _owner = owner;
            _handler = handler;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            lock (_owner._gate)
            {
                int at = Array.IndexOf(_owner._hostListeners, _handler);
                if (at >= 0)
                {
                    _owner._hostListeners = [.. _owner._hostListeners.AsSpan(..at), .. _owner._hostListeners.AsSpan(at + 1)];
                }
            }
        }
    }
}
