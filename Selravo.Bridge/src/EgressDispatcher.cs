using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Licensing;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge;

/// <summary>
/// Decouples subscription processing from sends to the egress target. One bounded channel and one
/// pump task exist per egress target instance, so a slow or blocked target stalls only its own pump: the
/// ingress subscription loop and every other instance stay live. On overflow the configured back pressure
/// mode applies (block, or drop the oldest batch).
///
/// Pumps are managed against config reload through AddInstance, RemoveInstanceAsync, and EnqueueResetAsync.
/// </summary>
public sealed class EgressDispatcher : IAsyncDisposable
{
    private readonly int _capacity;
    private readonly BackpressureMode _mode;
    private readonly ILogger<EgressDispatcher> _log;
    private readonly EgressMeter? _meter;
    private readonly TimeSpan _slowWorkItemThreshold;

    private bool _disposed;
    private readonly ConcurrentDictionary<string, InstancePump> _pumps =
        new(StringComparer.Ordinal);

    public EgressDispatcher(
        int capacity,
        BackpressureMode mode,
        ILogger<EgressDispatcher> log,
        EgressMeter? meter = null,
        TimeSpan? slowWorkItemThreshold = null)
    {
        _slowWorkItemThreshold = slowWorkItemThreshold ?? TimeSpan.FromSeconds(30);
        // A capacity of zero or below becomes one, because a bounded channel needs at least one
        // slot.
        _capacity = Math.Max(1, capacity);
        _mode = mode;
        _log = log;
        _meter = meter;
    }

    public void AddInstance(string instanceId, IEgressTarget target, IPluginHealthReporter? health = null)
    {
        if (_disposed) { return; }
        // GetOrAdd keeps an existing pump when the id is already present, so a repeated add
        // neither restarts it nor replaces its target.
        _pumps.GetOrAdd(instanceId, id => new InstancePump(id, target, _capacity, _mode, _log, health ?? NullPluginHealthReporter.Instance, _slowWorkItemThreshold, _meter));
        // Track the instance for metering. Retaining a removed instance's counters across a reload is
        // deliberate (they remain part of the licence usage evidence).
        _meter?.TrackInstance(instanceId);
    }

    /// <summary>Stops an instance's pump and drains its queue.</summary>
    /// <param name="instanceDeleted">
    /// False when the removal is only a reload (the instance comes straight back under the same id),
    /// so its usage evidence must survive. True for an actual deletion, which retires the per-instance
    /// counters, so no metered figure refers to a deleted instance.
    /// </param>
    public async Task RemoveInstanceAsync(string instanceId, bool instanceDeleted = true)
    {
        // The pump is removed from the map before it is stopped, so later enqueues for this id are
        // ignored and cannot reach a channel that is completing.
        if (_pumps.TryRemove(instanceId, out var pump))
        {
            await pump.StopAsync().ConfigureAwait(false);
        }
        if (instanceDeleted) { _meter?.UntrackInstance(instanceId); }
    }

    /// <summary>
    /// Enqueues for an unknown or removed instance finish at once and the item is discarded.
    /// </summary>
    public ValueTask EnqueueRowSetAsync(string instanceId, EgressBatch batch, CancellationToken ct)
        => _pumps.TryGetValue(instanceId, out var pump)
            ? pump.EnqueueAsync(new RowSetItem(batch), ct)
            : ValueTask.CompletedTask;

    public ValueTask EnqueueDescriptionAsync(string instanceId, EgressDescriptionBatch batch, CancellationToken ct)
        => _pumps.TryGetValue(instanceId, out var pump)
            ? pump.EnqueueAsync(new DescriptionItem(batch), ct)
            : ValueTask.CompletedTask;

    public ValueTask EnqueueResetAsync(string instanceId, EgressSubscription subscription, CancellationToken ct)
        => _pumps.TryGetValue(instanceId, out var pump)
            ? pump.EnqueueAsync(new ResetItem(subscription), ct)
            : ValueTask.CompletedTask;

    /// <summary>
    /// Per-instance egress queue depth and back pressure drops. Drops are cumulative for the pump's lifetime.
    /// </summary>
    public IReadOnlyList<PumpStatus> GetStatuses()
        => _pumps.Values.Select(p => p.Status).ToArray();

    public async ValueTask DisposeAsync()
    {
        if (_disposed) { return; }
        // Set before the pumps stop, so an AddInstance that runs during disposal creates no new
        // pump; the pumps are stopped one after another.
        _disposed = true;
        foreach (var pump in _pumps.Values)
        {
            await pump.StopAsync().ConfigureAwait(false);
        }
        _pumps.Clear();
    }

    private abstract record WorkItem;
    private sealed record RowSetItem(EgressBatch Batch) : WorkItem;
    private sealed record ResetItem(EgressSubscription Subscription) : WorkItem;
    private sealed record DescriptionItem(EgressDescriptionBatch Batch) : WorkItem;

    private sealed class InstancePump
    {
        private static readonly TimeSpan HoldRecheckInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan MinimumHold = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan MaximumHold = TimeSpan.FromHours(1);

        private readonly string _instanceId;
        private readonly IEgressTarget _target;
        private readonly BackpressureMode _mode;
        private readonly ILogger _log;
        private readonly IPluginHealthReporter _health;
        private readonly TimeSpan _slowWorkItemThreshold;
        private readonly Channel<WorkItem> _channel;
        private readonly Task _pumpTask;
        private readonly EgressMeter? _meter;
        private readonly CancellationTokenSource _cts = new();

        private long _dropped;
        private long _unshippable;
        private DateTime? _heldSinceUtc;

        public InstancePump(
            string instanceId,
            IEgressTarget target,
            int capacity,
            BackpressureMode mode,
            ILogger log,
            IPluginHealthReporter health,
            TimeSpan slowWorkItemThreshold,
            EgressMeter? meter = null)
        {
            _slowWorkItemThreshold = slowWorkItemThreshold;
            _instanceId = instanceId;
            _target = target;
            _health = health;
            _mode = mode;
            _log = log;
            _meter = meter;

            // One reader (this pump) and several writers, because subscription loops can enqueue
            // concurrently.
            _channel = Channel.CreateBounded<WorkItem>(new BoundedChannelOptions(capacity)
            {
                FullMode = mode == BackpressureMode.DropOldest
                    ? BoundedChannelFullMode.DropOldest
                    : BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false
            }, OnItemDropped);

            _pumpTask = Task.Run(PumpAsync);
        }

        /// <summary>
        /// Queue depth is a snapshot; both counters are cumulative for this pump and start again at
        /// zero when a reload creates a new pump.
        /// </summary>
        public PumpStatus Status => new(
            _instanceId,
            _channel.Reader.Count,
            Interlocked.Read(ref _dropped),
            Interlocked.Read(ref _unshippable));

        public async ValueTask EnqueueAsync(WorkItem item, CancellationToken ct)
        {
            if (_mode == BackpressureMode.DropOldest)
            {
                // In DropOldest mode a full queue evicts the oldest item through OnItemDropped
                // rather than refusing this one, so the writer never waits; a write after
                // completion is lost without notice.
                _channel.Writer.TryWrite(item);
                return;
            }

            // Cancellation and a closed channel both discard the item without telling the caller,
            // so an enqueue that races with StopAsync never throws.
            try
            {
                await _channel.Writer.WriteAsync(item, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (ChannelClosedException) { }
        }

        /// <summary>
        /// Counts an overflow drop and logs (rate limited: the first drop and every hundredth after)
        /// so a slow target is visible in diagnostics without flooding the log when it drops repeatedly.
        /// </summary>
        private void OnItemDropped(WorkItem dropped)
        {
            var total = Interlocked.Increment(ref _dropped);
            // With this rule drop totals 1, 100, 200 and so on are logged, and totals 2 to 99 are
            // not.
            if (total == 1 || total % 100 == 0)
            {
                _log.LogWarning(
                    "Egress instance '{Id}' queue full; dropped {Count} batch(es) (DropOldest mode). " +
                    "The target is slower than the inbound value rate.",
                    _instanceId, total);
            }
        }

        private async Task PumpAsync()
        {
            try
            {
                // Cancelling _cts ends this loop even when items remain queued, so StopAsync's
                // five second grace bounds how long the drain may run.
                await foreach (var item in _channel.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
                {
                    var admitted = default(EgressGateDecision);

                    // Resolve licensed volume before invoking the target. A held batch therefore stays at
                    // the head of this bounded queue and retries unchanged.
                    if (item is RowSetItem admission && _meter is not null)
                    {
                        // On Hold this call does not return until the meter admits or drops the
                        // batch, so every item behind it waits in the channel and the back
                        // pressure mode decides what happens to new ones.
                        admitted = await AdmitAsync(EgressVolume.Estimate(admission.Batch)).ConfigureAwait(false);
                        if (!admitted.Proceed)
                        {
                            // A Drop decision skips the batch without reaching the finally block,
                            // so neither Complete nor Abandon is called for it.
                            continue;
                        }
                    }

                    var sent = false;
                    var stall = PluginStallWatch.Start(
                        _health,
                        _slowWorkItemThreshold,
                        () => $"Egress target has not returned after {_slowWorkItemThreshold.TotalSeconds:0}s; " +
                              "the queue for this instance is not draining.",
                        _cts.Token);
                    try
                    {
                        try
                        {
                            switch (item)
                            {
                                case RowSetItem rs:
                                    await _target.OnRowSetAsync(rs.Batch, _cts.Token).ConfigureAwait(false);
                                    sent = true;
                                    break;
                                case DescriptionItem desc:
                                    await _target.OnTypeDescriptionAsync(desc.Batch, _cts.Token).ConfigureAwait(false);
                                    break;
                                case ResetItem rst:
                                    await _target.OnSubscriptionResetAsync(rst.Subscription, _cts.Token).ConfigureAwait(false);
                                    break;
                            }

                            // Disposing the stall watch before ReportHealthy stops a late stall
                            // warning from overriding the healthy report; the finally block
                            // disposes it again.
                            await stall.DisposeAsync().ConfigureAwait(false);
                            _health.ReportHealthy();
                        }
                        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                        {
                            await stall.DisposeAsync().ConfigureAwait(false);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // A failing target must not kill the pump. Log and keep pumping.
                            _log.LogError(ex, "Egress target for instance '{Id}' threw handling a work item; continuing.", _instanceId);
                            _health.ReportUnhealthy(PluginFailure.Describe(ex));
                        }
                    }
                    finally
                    {
                        // Reached on success, on target failure and on cancellation, so an
                        // admitted batch is always settled with the meter: Complete only when
                        // OnRowSetAsync returned, Abandon otherwise.
                        await stall.DisposeAsync().ConfigureAwait(false);
                        if (_meter is not null && item is RowSetItem)
                        {
                            if (sent) { _meter.Complete(_instanceId, admitted); }
                            else { _meter.Abandon(admitted); }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        private async Task<EgressGateDecision> AdmitAsync(long bytes)
        {
            for (;;)
            {
                var decision = _meter!.Check(bytes);
                switch (decision.Outcome)
                {
                    // Any outcome other than Drop or Hold admits the batch; the first admission
                    // after a hold also logs how long the hold lasted.
                    default:
                        if (_heldSinceUtc is { } heldSince)
                        {
                            _log.LogInformation(
                                "Egress instance '{Id}' has resumed after {Seconds:0}s held at the licensed ceiling.",
                                _instanceId, (DateTime.UtcNow - heldSince).TotalSeconds);
                            _heldSinceUtc = null;
                        }
                        return decision;

                    case EgressGateOutcome.Drop:
                        var unshippable = Interlocked.Increment(ref _unshippable);
                        _log.LogError(
                            "Egress instance '{Id}': DROPPED a {Bytes} byte batch that is larger than the " +
                            "licensed ceiling, so no window could ever carry it ({Count} so far). {Reason}",
                            _instanceId, bytes, unshippable, decision.Reason);
                        // Returning Drop tells the caller to skip the item without delivering it.
                        return decision;

                    // After the wait the loop checks the meter again with the same byte count, so
                    // the batch keeps its place and is resent unchanged.
                    case EgressGateOutcome.Hold:
                        await HoldAsync(decision).ConfigureAwait(false);
                        break;
                }
            }
        }

        private async Task HoldAsync(EgressGateDecision decision)
        {
            var now = DateTime.UtcNow;
            // A retry time in the past or absent falls back to the one minute recheck, and the
            // wait is then clamped to between one second and one hour, e.g. a retry 200 ms away
            // waits one second.
            var wait = decision.RetryAtUtc is { } retryAtUtc && retryAtUtc > now
                ? retryAtUtc - now
                : HoldRecheckInterval;
            if (wait < MinimumHold) { wait = MinimumHold; }
            if (wait > MaximumHold) { wait = MaximumHold; }

            // Only the first hold of a run logs a warning and records its start; later holds stay
            // silent until AdmitAsync clears _heldSinceUtc.
            if (_heldSinceUtc is null)
            {
                _heldSinceUtc = now;
                _log.LogWarning(
                    "Egress instance '{Id}' is HELD at the licensed ceiling and will retry the same batch in " +
                    "{Seconds:0}s. Values keep queueing behind it and the configured backpressure applies. {Reason}",
                    _instanceId, wait.TotalSeconds, decision.Reason);
            }
            // Cancelling _cts during a hold throws out of AdmitAsync before any target call, and
            // PumpAsync's outer catch ends the pump.
            await Task.Delay(wait, _cts.Token).ConfigureAwait(false);
        }

        public async Task StopAsync()
        {
            // Completing the writer first lets the pump finish the items already queued, and the
            // delayed cancel caps that drain at five seconds.
            _channel.Writer.TryComplete();
            _cts.CancelAfter(TimeSpan.FromSeconds(5));
            // Any fault from the pump task is swallowed here so that one pump's stop never blocks
            // removing or disposing the others.
            try { await _pumpTask.ConfigureAwait(false); }
            catch { /* swallowing: shutdown drain is best effort on a bounded grace period */ }
            _cts.Dispose();
        }
    }
}
