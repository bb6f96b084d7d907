namespace Selravo.Core.Plugins;

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;

/// <summary>
/// The host's steady watch over <b>running</b> instances: a periodic check of each one's connection,
/// per-instance backoff, and state.
/// <para>
/// Presence and reachability are deliberately separate. The presence monitor answers <i>is the process
/// alive</i>; this one answers <i>may it talk</i>, which only the plugin can decide. These are <b>live
/// checks</b> — nothing survives a host restart, and a plugin that cannot check reports
/// <see cref="PluginConnectionState.NotChecked"/>.
/// </para>
/// <para>
/// At most one probe per instance runs at a time.
/// </para>
/// <para>
/// A probe must not run forever. Each check gets <see cref="PluginConnectionMonitorOptions.ProbeTimeout"/>;
/// when it runs out the answer is recorded as unreachable and the slot is free for the next cadence tick.
/// </para>
/// </summary>
public sealed class PluginConnectionMonitor : IAsyncDisposable
{
    private readonly PluginConnectionMonitorOptions _options;
    private readonly PluginRuntimeStore _store;
    private readonly Func<IEnumerable<KeyValuePair<string, object?>>> _liveInstances;
    private readonly TimeProvider _time;
    private readonly ILogger? _log;
    private readonly ConcurrentDictionary<string, Schedule> _schedule =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, bool> _inFlight = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private int _disposed;
    private Task? _loop;

    /// <param name="store">The runtime's store; its records carry the state to report and the results to record.</param>
    /// <param name="liveInstances">
    /// The live package instances, keyed by instance id. Only these get a probe.
    /// </param>
    /// <param name="time">
    /// Used for every reading of the clock — tick, next-check due time, probe budget. <see cref="TimeProvider.System"/>
    /// is the real clock; tests pass a fixed or fake provider for determinism.
    /// </param>
    public PluginConnectionMonitor(
        PluginRuntimeStore store,
        Func<IEnumerable<KeyValuePair<string, object?>>> liveInstances,
        PluginConnectionMonitorOptions? options = null,
        TimeProvider? time = null,
        ILogger? log = null)
    {
        _store = store;
        _liveInstances = liveInstances;
        _log = log;
        _options = options ?? PluginConnectionMonitorOptions.Default;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Start checking. Idempotent.</summary>
    public void Start()
    {
        // Checked without a lock, so two Start calls racing on different threads could each see
        // null; sequential repeat calls are no-ops.
        if (_loop is not null) return;

        // Task.Run keeps the caller's synchronization context out of the loop; the loop ends only
        // when _stop is cancelled.
        _loop = Task.Run(() => LoopAsync(_stop.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        using PeriodicTimer timer = new(_options.TickInterval, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    Tick();
                }
                catch (Exception ex)
                {
                    // One bad pass must not kill the loop.
                    _log?.LogError(ex, "Plugin connection monitor pass failed; the loop continues.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }

    /// <summary>
    /// One pass: start a probe for every running instance whose check is due, and retire the backoff of
    /// any instance that is no longer running. Exposed so tests can drive a pass on demand against a
    /// virtualized <see cref="TimeProvider"/> instead of waiting out <see cref="PeriodicTimer"/>;
    /// the background loop calls exactly this.
    /// </summary>
    /// <returns>The probes it started.</returns>
    public IReadOnlyList<Task> Tick()
    {
        // A single reading for the whole pass, so every due-time comparison and every new due time
        // in this pass share one moment.
        DateTimeOffset now = _time.GetUtcNow();
        List<Task> started = new();
        HashSet<string> live = new(StringComparer.Ordinal);

        foreach (KeyValuePair<string, object?> candidate in _liveInstances())
        {
            string id = candidate.Key;
            object? instance = candidate.Value;
            live.Add(id);

            PluginInstanceRuntime? record = _store.Get(id);
            // A missing record counts as not running, so an instance the store has forgotten gets
            // no probe and loses its schedule.
            if (record is null || record.State != PluginInstanceState.Running)
            {
                // Not running: remake the schedule when it runs again.
                _schedule.TryRemove(id, out _);
                continue;
            }

            if (instance is not IConnectablePlugin connectable)
            {
                // Not ours to check — and nothing will, so settle what the card shows now.
                if (record.Connection != PluginConnectionState.NotChecked)
                    _store.SetConnection(id, PluginConnectionState.NotChecked);

                continue;
            }

            Run run = Run.Of(record);
            // A schedule left from an earlier run (different RunningSince or ConnectionRun) is
            // treated as absent, so a restart or settings change probes at once instead of waiting
            // out old backoff.
            bool fresh = !_schedule.TryGetValue(id, out Schedule? due) || due.Run != run;
            if (!fresh && due!.Due > now) continue;

            // One check per instance at a time.
            if (!_inFlight.TryAdd(id, true)) continue;

            // A new run starts a new ladder; the same run keeps its backoff.
            ConnectionRetryLadder ladder = fresh
                ? new ConnectionRetryLadder()
                : due!.Ladder;

            // The next check is due one jittered interval from now.
            _schedule[id] = new Schedule(now + NextInterval(), run, ladder);

            // Task.Run keeps a plugin that blocks synchronously before its first await from
            // stalling the pass for other instances.
            started.Add(Task.Run(() => ProbeAsync(id, run, connectable, ladder)));
        }

        // Retire backoff for instances that finished.
        foreach (string id in _schedule.Keys)
        {
            if (!live.Contains(id)) _schedule.TryRemove(id, out _);
        }

        return started;
    }

    /// <summary>One steady-state interval, jittered inside the configured bounds.</summary>
    private TimeSpan NextInterval()
    {
        // With the default 0.2, spread lies in [0.8, 1.2), so a 20 s interval becomes 16–24 s; a
        // zero or negative fraction turns jitter off.
        double spread = _options.JitterFraction <= 0
            ? 1
            : 1 + ((Random.Shared.NextDouble() * 2 - 1) * _options.JitterFraction);
        // A fraction above 1 can make spread negative, giving a due time in the past and a probe
        // on the next tick.
        return TimeSpan.FromTicks((long)(_options.ProbeInterval.Ticks * spread));
    }

    /// <summary>
    /// After a definitive unreachable answer, push the next check out by the ladder's next step;
    /// after a connected or non-definitive unreachable answer, start the ladder over.
    /// </summary>
    private void Pace(
        string id, Run run, ConnectionRetryLadder ladder, PluginConnectionResult result)
    {
        // Only definitive failures climb the ladder; a transient unreachable or a connected answer
        // resets it, and any other state leaves it as is.
        if (result.State == PluginConnectionState.Failed && result.Definitive)
        {
            DateTimeOffset due = _time.GetUtcNow() + ladder.Next(definitive: true);
            // Applies only if the schedule still belongs to this run and the backoff would push
            // the check later than the jittered interval already set, so backoff never shortens
            // the wait.
            if (_schedule.TryGetValue(id, out Schedule? current) &&
                current.Run == run &&
                current.Due < due)
            {
                // Compare-and-swap against the read value: if Tick replaced the schedule
                // meanwhile, the update is dropped rather than overwriting it.
                _schedule.TryUpdate(id, current with { Due = due }, current);
            }
        }
        else if (result.State is PluginConnectionState.Connected or PluginConnectionState.Failed)
        {
            ladder.Reset();
        }
    }

    private async Task ProbeAsync(
        string id,
        Run run,
        IConnectablePlugin plugin,
        ConnectionRetryLadder ladder)
    {
        // Built on the injected TimeProvider so a fake clock can also expire the probe budget.
        CancellationTokenSource budget = new(_options.ProbeTimeout, _time);
        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, budget.Token);

        Task<PluginConnectionResult>? call = null;
        try
        {
            PluginConnectionResult result;
            try
            {
                call = plugin.ProbeConnectionAsync(linked.Token);
                // WaitAsync so a probe that ignores its token still cannot hold this slot.
                result = await call.WaitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                // Unloading — record nothing and do not back off a healthy instance.
                return;
            }
            catch (OperationCanceledException) when (budget.IsCancellationRequested)
            {
                // A timeout is recorded as a non-definitive Unreachable, so it resets the ladder
                // instead of backing off.
                result = PluginConnectionResult.Unreachable(
                    $"The connection check did not return within {_options.ProbeTimeout.TotalSeconds:0} s.");
            }
            catch (Exception ex)
            {
                // A throw is recorded as unreachable, not propagated.
                result = PluginConnectionResult.Unreachable(PluginFailure.Describe(ex));
            }

            await RecordAsync(id, run, ladder, result).ConfigureAwait(false);
        }
        finally
        {
            // Released even when recording throws, so the instance is never locked out of later
            // probes.
            _inFlight.TryRemove(id, out _);

            // Dispose the link source and the budget together, and never under a call still in flight.
            if (call is null || call.IsCompleted)
            {
                linked.Dispose();
                budget.Dispose();
            }
            else
            {
                _ = call.ContinueWith(
                    _ =>
                    {
                        linked.Dispose();
                        budget.Dispose();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
    }

    private Task RecordAsync(
        string id, Run run, ConnectionRetryLadder ladder, PluginConnectionResult result)
    {
        // Rereads the store rather than trusting the schedule: a restart bumps RunningSince or
        // ConnectionRun, and a stale answer must not set state or pace the new run.
        if (Run.Of(_store.Get(id)) != run)
        {
            // Restarted while the probe was in flight: its answer belongs to a run that is over.
            return Task.CompletedTask;
        }

        Pace(id, run, ladder, result);

        // NoResult is compared by reference; it only moves a null or NotApplicable connection to
        // NotApplicable and leaves any other recorded state alone.
        if (ReferenceEquals(result, PluginConnectionResult.NoResult))
        {
            if (_store.Get(id)?.Connection is null or PluginConnectionState.NotApplicable)
                _store.SetConnection(id, PluginConnectionState.NotApplicable);

            return Task.CompletedTask;
        }

        // Log only when the recorded state changed.
        if (!_store.SetConnection(id, result.State, result.Reason, result.Definitive)) return Task.CompletedTask;

        // Switches on the state the store kept, not on the result, because the store may record an
        // failure within its grace as Retrying; that case gets the retried message.
        switch (_store.Get(id)?.Connection)
        {
            case PluginConnectionState.Failed:
                _log?.LogWarning("Plugin instance '{Id}' is running but cannot connect: {Reason}", id, result.Reason);
                break;
            case PluginConnectionState.Retrying when result.State == PluginConnectionState.Failed:
                _log?.LogInformation(
                    "Plugin instance '{Id}' is running; its connection is down and being retried: {Reason}",
                    id, result.Reason);
                break;
            case PluginConnectionState.Connected:
                _log?.LogInformation("Plugin instance '{Id}' is connected.", id);
                break;
        }
        return Task.CompletedTask;
    }

    /// <summary>Stop probing and wait for the loop to wind down.</summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds; later or concurrent calls return at once, before the
        // loop has necessarily stopped.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        await _stop.CancelAsync().ConfigureAwait(false);

        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutting down.
            }
        }

        // Disposed only after the loop ends, but probes still in flight may hold the linked token;
        // their own finally blocks dispose the linked sources.
        _stop.Dispose();
    }

    /// <summary>An instance's backoff ladder and when it may next be probed.</summary>
    private sealed record Schedule(DateTimeOffset Due, Run Run, ConnectionRetryLadder Ladder);

    /// <summary>
    /// The parameters of an instance's current run: when it started running and its connection run count.
    /// </summary>
    private readonly record struct Run(DateTimeOffset? Since, int Connection)
    {
        /// <summary>The run a record belongs to; the probe and the schedule compare runs, never wall-clock moments alone.</summary>
        public static Run Of(PluginInstanceRuntime? record) =>
            new(record?.RunningSince, record?.ConnectionRun ?? 0);
    }
}
