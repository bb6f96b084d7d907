using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Contracts;

namespace Selravo.Core.Plugins;

/// <summary>
/// The host's plugin-connectivity aggregator. Every plugin link in the
/// host is a slot keyed by instance id that holds an
/// <see cref="IConnectablePlugin"/> probe. This class folds those into one
/// background-probed state per instance and fires <see cref="Changed"/> on
/// transitions.
/// </summary>
public sealed class HostLinkStatus : IAsyncDisposable
{
    private readonly PluginRuntimeStore _store;
    private readonly PluginConnectionMonitor _monitor;
    private readonly ILogger? _log;
    private readonly System.Threading.Lock _gate = new();
    private readonly ConcurrentDictionary<string, Link> _links = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _labels = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _logged = new(StringComparer.Ordinal);

    /// <summary>
    /// <paramref name="log"/>, when supplied, receives connection-fault,
    /// connecting and connected log lines (one per state change).
    /// </summary>
    public HostLinkStatus(
        ILogger? log = null,
        PluginConnectionOptions? connection = null,
        PluginConnectionMonitorOptions? monitor = null,
        System.TimeProvider? time = null)
    {
        _log = log;
        _store = new PluginRuntimeStore(connectionOptions: connection, time: time);
        _monitor = new PluginConnectionMonitor(
            _store,
            () => _links.Select(kv => new KeyValuePair<string, object>(kv.Key, kv.Value.Probe)),
            monitor,
            time);
        _store.Changed += OnChanged;
    }

    /// <summary>
    /// A plugin instance's projected status changed.
    /// </summary>
    public event Action<string>? Changed;

    /// <summary>
    /// Starts the background probe loop.
    /// </summary>
    public void Start() => _monitor.Start();

    /// <summary>
    /// Declares a plugin instance: its kind, its label (for log lines)
    /// and the probe that sustains it. <paramref name="fingerprint"/>
    /// fingerprints the transport so replacing a link with a different
    /// fingerprint within the same slot resets the diagnosis.
    /// </summary>
    public void Track(string id, string kind, string label, IConnectablePlugin probe, string fingerprint = "")
    {
        ArgumentNullException.ThrowIfNull(probe);
        _labels[id] = label;
        // The gate keeps the link table and the store in step, so the monitor's snapshot of links
        // never sees a probe whose store entry is missing or stale.
        using (_gate.EnterScope())
        {
            // A link counts as replaced only when one already exists under this id with a
            // different fingerprint; re-tracking with the same fingerprint keeps the stored
            // diagnosis.
            var replaced = _links.TryGetValue(id, out var prior) &&
                !string.Equals(prior.Fingerprint, fingerprint, StringComparison.Ordinal);
            _links[id] = new Link(kind, probe, fingerprint);
            // Forcing the slot back to Configured before marking it running drops the old
            // transport's connection state, so a new transport never inherits its diagnosis.
            if (replaced)
                _store.SetState(id, kind, PluginInstanceState.Configured, fingerprint);
            _store.SetRunning(id, kind, fingerprint, 0);
        }
    }

    /// <summary>
    /// Declares a plugin instance idle. Clears any probe slot under the
    /// same id.
    /// </summary>
    public void Idle(string id, string kind, string label)
    {
        _labels[id] = label;
        using (_gate.EnterScope())
        {
            _links.TryRemove(id, out _);
            _store.SetState(id, kind, PluginInstanceState.Idle);
        }
    }

    /// <summary>
    /// Forgets a plugin instance entirely.
    /// </summary>
    public void Untrack(string id)
    {
        using (_gate.EnterScope())
        {
            _links.TryRemove(id, out _);
            _store.Remove(id);
        }
        // Labels and the last logged key are cleared outside the gate, since only the link table
        // and the store must change together.
        _labels.TryRemove(id, out _);
        _logged.TryRemove(id, out _);
    }

    /// <summary>
    /// Instance ids currently known to the store, for UI rows that address
    /// their status by id.
    /// </summary>
    public IReadOnlyCollection<string> Ids => _store.Snapshot().Keys.ToArray();

    /// <summary>
    /// Records a synchronous connection probe outcome for a plugin.
    /// </summary>
    public void Report(string id, PluginConnectionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The NoResult sentinel is compared by reference and means the probe had nothing to say,
        // so the store is left untouched.
        if (ReferenceEquals(result, PluginConnectionResult.NoResult))
            return;
        _store.SetConnection(id, result.State, result.Reason, result.Definitive);
    }

    /// <summary>
    /// The projected status for a plugin instance, the idle default when
    /// it has never reported one.
    /// </summary>
    public PluginInstanceStatus Status(string id)
    {
        var runtime = _store.Get(id);
        return runtime is null
            ? PluginStatusMapper.ToStatus(null, false)
            : PluginStatusMapper.ToStatus(runtime, runtime.State != PluginInstanceState.Idle);
    }

    /// <summary>
    /// Probes all tracked plugins now.
    /// </summary>
    internal Task ProbeNowAsync() => Task.WhenAll(_monitor.Tick());

    private void OnChanged(string id)
    {
        LogEdge(id);
        // Each handler runs on its own and its exceptions are swallowed, so one failing subscriber
        // cannot stop the others or escape back into the store's notification.
        foreach (var handler in Changed?.GetInvocationList() ?? [])
        {
            try { ((Action<string>)handler).Invoke(id); } catch { }
        }
    }

    // Log the edges between sustained-connection states, once per distinct
    // diagnosis, rather than per tick.
    private void LogEdge(string id)
    {
        if (_log is null) return;
        var status = Status(id);
        var label = _labels.TryGetValue(id, out var known) ? known : id;
        // The dedupe key joins overall state and reason with a newline, so a change in either logs
        // again while repeated ticks with the same diagnosis stay silent.
        var key = status.Overall + "\n" + status.ConnectionReason;
        if (_logged.TryGetValue(id, out var prior) && prior == key)
            return;
        _logged[id] = key;
        var reason = status.ConnectionReason;
        // When the reason already begins with the label it is logged as is; otherwise the label is
        // prefixed, e.g. label "Cam" and reason "timeout" give "Cam: timeout".
        var line = reason is null
            ? label
            : reason.StartsWith(label, StringComparison.Ordinal) ? reason : label + ": " + reason;
        switch (status.Overall)
        {
            case "Failed":
                _log.LogWarning("Connection Fault. {Line}", line);
                break;
            // Connecting without a reason is not logged, which keeps a plain reconnect attempt out
            // of the log.
            case "Connecting" when reason is not null:
                _log.LogInformation("Connecting. {Line}", line);
                break;
            case "Running":
                _log.LogInformation("{Label} is connected.", label);
                break;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Unsubscribing first stops late store changes from logging or raising Changed while the
        // monitor shuts down.
        _store.Changed -= OnChanged;
        return _monitor.DisposeAsync();
    }

    private sealed record Link(string Kind, IConnectablePlugin Probe, string Fingerprint);
}
