namespace Selravo.Explorer.Background;

using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Core.Activity;
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Hubs;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;

/// <summary>
/// Reconciles the persistent source set against the live sources: every persisted source
/// is reported in a lifecycle state -- Running, Faulted (failed to deploy; retried on the
/// backoff schedule), Suspended, or Disabled. A removed source loses its entry.
/// On each startup and on every CRUD change the service hands this the desired set; the
/// supervisor diffs it against what it last reconciled and deploys new/enabled sources,
/// undeploys removed and disabled ones.
///
/// Lifecycle state is keyed by source id, independent of name: renaming a source keeps its
/// state. It is held in <see cref="PluginRuntimeStore"/>, keyed per entity id with the
/// source's type as its kind.
///
/// Deploys are fire-and-forget: <see cref="ReconcileAsync"/> schedules them and returns, so
/// the host's event loop never waits on a connection dial. Deploys for the same id are a
/// serial queue; <see cref="SettledAsync"/> waits for a queue to drain.
/// </summary>
internal sealed class SourceSupervisor(
    ISourceDeployer deployer,
    PluginRuntimeStore states,
    IHubContext<AppHub, IAppHubClient> appHub,
    IActivityRecorder recorder,
    SourceConfigService configService,
    ILogger<SourceSupervisor> logger,
    Func<string, long>? bindingVersionOf = null,
    SourceMetricsTracker? metrics = null)
{
    /// <summary>
    /// With no version function, every type reports version 0, which turns off broker-change
    /// detection.
    /// </summary>
    private readonly Func<string, long> _bindingVersionOf = bindingVersionOf ?? (static _ => 0L);

    // Pushes the source's identity onto the logging scope so the entries written inside it
    // are tagged with the source's id and name.
    private IDisposable TagFor(SourceRecord rec) =>
        LogIdentity.PushOneOff(configService.BuildLogIdentity(rec.Id, rec.Name));

    // Serializes reconciles (the startup load and each CRUD push) and guards the work
    // tables; it is never held across an await.
    private readonly object _gate = new();
    private IReadOnlyDictionary<string, SourceRecord> _lastDesired =
        new Dictionary<string, SourceRecord>(StringComparer.Ordinal);

    // Per-id deploy/undeploy queues: each op awaits its id's previous tail before
    // starting -- a slow or hanging deploy never blocks the host's event loop, but two
    // ops for one id never overlap. Entries are never pruned.
    private readonly Dictionary<string, Task> _tails = new(StringComparer.Ordinal);

    // Per-id ops still QUEUED (not yet finished), keyed by id so the newest op always wins.
    private readonly Dictionary<string, PendingOp> _pending = new(StringComparer.Ordinal);

    /// <summary>
    /// This is incremented only under the gate, so tokens are unique and increasing.
    /// </summary>
    private long _opSeq;

    // The full record per id as last handed in -- kept in step with the store's entries so
    // state-change pushes can carry the source's name/type (the store holds neither).
    private readonly ConcurrentDictionary<string, SourceRecord> _records =
        new(StringComparer.Ordinal);

    private int _subscribed;

    // --- Lifecycle store ------------------------------------------------

    // The earliest scheduled retry across all supervised sources, if any.
    public DateTimeOffset? EarliestNextAttempt() => states.EarliestNextAttempt();

    // --- Reconcile ----------------------------------------------------

    // Subscribes to state changes on first use so the UI is told immediately about every
    // transition -- including retry-exhaustion Suspended transitions that never pass
    // through a reconcile.
    private void EnsureSubscribed()
    {
        // Exchange makes exactly one caller win the subscription, even when reconcile and redeploy
        // race on first use.
        if (Interlocked.Exchange(ref _subscribed, 1) != 0)
        {
            return;
        }

        // Changed fires on a runtime-store mutating thread --
        // PushStatus only reads the store and fires a SignalR push, which is safe there.
        states.Changed += PushStatus;
    }

    /// <summary>
    /// Schedules converging the live sources toward the desired set and returns at once --
    /// the supervisor's event loop must never block on a connection dial.
    /// </summary>
    public Task ReconcileAsync(IReadOnlyList<SourceRecord> desired, CancellationToken ct)
    {
        EnsureSubscribed();
        List<Task> ops = [];

        // Scheduled ops are enqueued under the gate: ordering for one id comes from
        // awaiting its per-id tail, never from holding the gate across an await.
        lock (_gate)
        {
            Dictionary<string, SourceRecord> desiredById = new(StringComparer.Ordinal);

            foreach (SourceRecord rec in desired)
            {
                desiredById[rec.Id] = rec;
                // Records are refreshed before any op is scheduled, so state pushes fired by those
                // ops carry the latest name and type.
                _records[rec.Id] = rec;
                metrics?.Track(rec.Id);
            }

            // Removed sources are undeployed, then dropped entirely (a removed source is
            // the absence of an entry).
            foreach ((string id, SourceRecord prior) in _lastDesired)
            {
                if (!desiredById.ContainsKey(id))
                {
                    metrics?.Untrack(id);
                    // The closure captures a local copy of this iteration's record, so the
                    // deferred undeploy uses the record as it was last reconciled.
                    SourceRecord snapshot = prior;
                    AddOp(ops, ScheduleUndeploy(id, () => UndeployAndRecord(snapshot, ActivityReason.SourceRemoved, removeState: true, ct), ct));
                }
            }

            foreach (SourceRecord rec in desiredById.Values)
            {
                // This state is read at scheduling time. An op already queued for the id may
                // change it before the new op runs.
                PluginInstanceState? current = states.Get(rec.Id)?.State;

                if (rec.Enabled)
                {
                    // Existed means the id was in the set handed to the previous reconcile. A
                    // brand-new id is neither changed nor re-enabled and deploys through the
                    // backoff check alone.
                    bool existed = _lastDesired.TryGetValue(rec.Id, out SourceRecord? prior);
                    bool changed = existed && !string.Equals(prior!.ConfigHash, rec.ConfigHash, StringComparison.Ordinal);
                    bool reEnabled = existed && !prior!.Enabled;
                    long liveVersion = _bindingVersionOf(rec.Type);
                    PluginInstanceRuntime? liveState = states.Get(rec.Id);
                    // Broker change detection needs both sides non-zero. The default version
                    // function returns 0, which switches it off. SetFaulted stores 0, so a Faulted
                    // source never counts as broker-changed; only one that last reached Running
                    // does. For example, stored 3 and live 4 means changed, but stored 0 and live
                    // 4 does not.
                    bool brokerChanged = liveVersion != 0 && liveState is not null
                        && liveState.BindingVersion > 0 && liveState.BindingVersion != liveVersion;

                    // A real edit (or a new broker) is a deliberate "try again now".
                    if (changed || brokerChanged)
                    {
                        states.ResetRetries(rec.Id);
                    }

                    // New sources and due retries deploy; a Running source is only
                    // redeployed on a real change or when it is re-enabled.
                    if ((changed || brokerChanged || reEnabled || !ShouldWaitBeforeRetry(rec.Id, current))
                        && (current != PluginInstanceState.Running || changed || brokerChanged || reEnabled))
                    {
                        // Order sets precedence: a config change wins over a broker change, which
                        // wins over a Faulted resume. A new source, or any other state, is
                        // recorded as SourceAdded.
                        ActivityReason reason =
                            changed ? ActivityReason.ConfigChanged :
                            brokerChanged ? ActivityReason.Redeployed :
                            current == PluginInstanceState.Faulted ? ActivityReason.Resumed :
                            ActivityReason.SourceAdded;
                        AddOp(ops, ScheduleDeploy(
                            rec.Id,
                            rec.ConfigHash,
                            reEnabled ? () => { states.ResetRetries(rec.Id); return DeployAndRecord(rec, reason, ct); } : () => DeployAndRecord(rec, reason, ct),
                            ct));
                    }
                }
                else if (WasUpOrAttempted(current))
                {
                    SourceRecord snapshot = rec;
                    AddOp(ops, ScheduleUndeploy(rec.Id, () => UndeployAndRecord(snapshot, ActivityReason.SourceDisabled, removeState: false, ct), ct));
                }
                else
                {
                    // Disabled and not deployed/attempted: report it as Disabled.
                    SetState(rec, PluginInstanceState.Disabled);
                }
            }

            // This is replaced only after every id is handled; the comparisons above all use the
            // previous set.
            _lastDesired = desiredById;
        }

        // The method itself returns without waiting. The returned task completes only when every
        // op scheduled here has finished, and it holds nothing for coalesced deploys.
        return Task.WhenAll(ops);
    }

    // Non-null scheduled op tasks only.
    private static void AddOp(List<Task> ops, Task? op)
    {
        if (op is not null)
        {
            ops.Add(op);
        }
    }

    // A scheduled op: kind (deploy/undeploy) and the desired config hash ("" for
    // undeploys), stamped with a per-scheduler sequence token.
    private readonly record struct PendingOp(string Kind, string Hash, long Token);

    // Schedules a deploy unless an equivalent one -- same id and the same desired
    // config hash -- is already queued (repeated saves converge to one dial, not
    // N stacked dials). Failures inside the op self-report through the Faulted
    // state and backoff schedule, so dropping a pending equivalent is safe.
    private Task? ScheduleDeploy(string id, string hash, Func<Task> op, CancellationToken ct)
    {
        // Only the newest pending op for the id is compared. A queued undeploy, or a deploy with a
        // different hash, does not suppress this one.
        if (_pending.TryGetValue(id, out PendingOp p)
            && p.Kind == "deploy"
            && p.Hash == hash)
        {
            return null;
        }

        return RunSerial(id, "deploy", hash, op, ct);
    }

    // Undeploys always run; they are never coalesced.
    private Task ScheduleUndeploy(string id, Func<Task> op, CancellationToken ct) =>
        RunSerial(id, "undeploy", "", op, ct);

    // Serial per-id scheduling under the gate.
    private Task RunSerial(string id, string kind, string hash, Func<Task> op, CancellationToken ct)
    {
        long token = ++_opSeq;
        _pending[id] = new PendingOp(kind, hash, token);

        return Enqueue(id, async () =>
        {
            try
            {
                await op().ConfigureAwait(false);
            }
            finally
            {
                lock (_gate)
                {
                    // A newer op for this id may have replaced the pending entry while this one
                    // ran. The token check makes an op remove only its own entry, so the newer op
                    // still blocks equivalent duplicates.
                    if (_pending.TryGetValue(id, out PendingOp cur) && cur.Token == token)
                    {
                        _pending.Remove(id);
                    }
                }
            }
        }, ct);
    }

    // Queue-tail chaining shared by deploy and undeploy for the same id.
    private Task Enqueue(string id, Func<Task> op, CancellationToken ct)
    {
        Task prior = _tails.TryGetValue(id, out Task? p) ? p : Task.CompletedTask;
        Task tail = Task.Run(async () =>
        {
            // Prior failures self-report; this op must still run in queue order.
            await prior.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            // If cancellation is already requested once the previous op finishes, this op never
            // starts and the tail task ends cancelled.
            ct.ThrowIfCancellationRequested();
            await op().ConfigureAwait(false);
        });
        _tails[id] = tail;
        return tail;
    }

    // Resolves once every deploy/undeploy op currently queued for the id has finished.
    // Ids with nothing queued resolve immediately.
    public Task SettledAsync(string id)
    {
        Task tail;
        lock (_gate)
        {
            if (!_tails.TryGetValue(id, out tail!))
            {
                return Task.CompletedTask;
            }
        }

        // The continuation swallows the tail's fault or cancellation, so callers waiting to settle
        // never see an op's exception.
        return tail.ContinueWith(static _ => { }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    // "Retry now": a source that is up or mid-operation is only waited on; any other
    // source is redeployed right away. The redeploy records its own outcome, so the
    // caller only needs its completion.
    public Task RetryUnlessUpAsync(SourceRecord rec)
    {
        PluginInstanceState? current = states.Get(rec.Id)?.State;

        if (current is PluginInstanceState.Starting or PluginInstanceState.Running or PluginInstanceState.Stopping)
        {
            return SettledAsync(rec.Id);
        }

        // The redeploy's own fault or cancellation is hidden the same way; its outcome is reported
        // through state and activity records.
        return RedeployAsync(rec, CancellationToken.None).ContinueWith(
            static _ => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Forces the source with this id to be torn down and redeployed now -- used by the UI's manual push when a
    /// source's change applied to storage but can't take effect until it is recreated.
    ///
    /// Queued on the per-id deploy queue (ReconcileAsync's if-changed path does the same):
    /// the redeploy's undeploy must never race a reconcile-queued deploy -- concurrent
    /// undeploy+deploy raced on incoming-destination state ("destination 'bt' already
    /// registered") and left a permanent orphan.
    /// </summary>
    public Task RedeployAsync(SourceRecord rec, CancellationToken ct)
    {
        EnsureSubscribed();
        // The write happens outside the gate. The dictionary is concurrent, and this lets a state
        // push for a source not yet reconciled carry its name.
        _records[rec.Id] = rec; // tolerance: manual push may precede any reconcile

        // A manual push is a deliberate "try again now".
        lock (_gate)
        {
            // This goes straight to Enqueue and skips RunSerial, so it leaves no pending entry. A
            // later reconcile deploy with the same hash is still scheduled behind it rather than
            // coalesced.
            return Enqueue(rec.Id, async () =>
            {
                states.ResetRetries(rec.Id);

                // The teardown is skipped when nothing was ever deployed or attempted, so a
                // Disabled or unknown source goes straight to deploy.
                if (WasUpOrAttempted(states.Get(rec.Id)?.State))
                {
                    await UndeployAsync(rec, removeState: false, ct).ConfigureAwait(false);
                }

                await DeployAndRecord(rec, ActivityReason.Redeployed, ct).ConfigureAwait(false);
            }, ct);
        }
    }

    // True when a retry/deploy should wait for the exponential-backoff schedule
    // rather than be attempted on this reconcile pass. Never throttles Deploying or
    // Undeploying (transient mid-op, not a backoff state).
    private bool ShouldWaitBeforeRetry(string id, PluginInstanceState? current)
    {
        if (current == PluginInstanceState.Suspended)
        {
            return true;
        }

        if (current != PluginInstanceState.Faulted)
        {
            return false;
        }

        PluginInstanceRuntime? status = states.Get(id);
        // A Faulted source with no scheduled next attempt is not throttled and deploys on this
        // pass.
        return status is { NextAttemptUtc: not null }
            && !states.IsRetryDue(id, DateTime.UtcNow);
    }

    // True when the source holds something deployed or in-flight -- the things an
    // undeploy must tear down. Faulted and Suspended count as attempted.
    private static bool WasUpOrAttempted(PluginInstanceState? state) => state
        is PluginInstanceState.Running or PluginInstanceState.Starting or PluginInstanceState.Stopping
        or PluginInstanceState.Faulted or PluginInstanceState.Suspended;

    private async Task DeployAndRecord(SourceRecord rec, ActivityReason reason, CancellationToken ct)
    {
        DeployAttempt result = await DeployAsync(rec, ct).ConfigureAwait(false);

        // An abandoned deploy leaves the state at Deploying; no later transition is written here.
        if (result.Abandoned)
        {
            // Shutdown, not a failure: no lifecycle event is recorded.
            return;
        }

        if (result.FaultDetail is not null)
        {
            // A config change that came out Faulted is an attempted deploy that failed, not one
            // that succeeded-then-failed -- recording it as a failure keeps ConfigChanged
            // meaning "the change took effect".
            await RecordAsync(rec, ActivityReason.SourceDeployFailed, result.FaultDetail, ct).ConfigureAwait(false);
        }
        else
        {
            await RecordAsync(rec, reason, ct: ct).ConfigureAwait(false);
        }
    }

    private async Task UndeployAndRecord(
        SourceRecord rec,
        ActivityReason reason,
        bool removeState,
        CancellationToken ct)
    {
        await UndeployAsync(rec, removeState, ct).ConfigureAwait(false);
        await RecordAsync(rec, reason, ct: ct).ConfigureAwait(false);
    }

    private Task RecordAsync(SourceRecord rec, ActivityReason reason, string? detail = null, CancellationToken ct = default)
    {
        // A source whose entry was already removed, as after a removal undeploy, is recorded as
        // Disabled.
        string state = states.Get(rec.Id)?.State.ToString() ?? PluginInstanceState.Disabled.ToString();
        EntityRef entity = new(rec.Id, rec.Name, rec.Type);
        return recorder.RecordAsync(entity, reason, state, detail, cancellationToken: ct);
    }

    // --- Deploy / undeploy ------------------------------------------------

    // Outcome of one fire-and-forget deploy: Abandoned = the host went away (shutdown
    // race -- no lifecycle event is recorded); FaultDetail is non-null when the deploy
    // faulted -- it must be recorded as a failure, not as a successful config change.
    private readonly record struct DeployAttempt(bool Abandoned, string? FaultDetail);

    private async Task<DeployAttempt> DeployAsync(SourceRecord rec, CancellationToken ct)
    {
        SetState(rec, PluginInstanceState.Starting);

        try
        {
            // The dial inside the deployer never blocks this loop. A deploy the host
            // fails surfaces as an exception here.
            await deployer.DeployAsync(rec.Id, rec.Type, ct).ConfigureAwait(false);
            SetRunning(rec);
            using (TagFor(rec))
            {
                logger.LogInformation(
                    "Source {Id} ({Name}, {Type}) deployed; now Running",
                    rec.Id,
                    rec.Name,
                    rec.Type);
            }

            return new DeployAttempt(false, null);
        }
        catch (SourceDeployAbandonedException)
        {
            using (TagFor(rec))
            {
                logger.LogInformation(
                    "Source {Id} ({Type}) deploy abandoned: the host is shutting down",
                    rec.Id,
                    rec.Type);
            }

            return new DeployAttempt(true, null);
        }
        catch (Exception ex)
        {
            string failure = PluginFailure.Describe(ex);
            SetFaulted(rec, failure);

            PluginInstanceRuntime? status = states.Get(rec.Id);
            using (TagFor(rec))
            {
                // SetFaulted may move the store straight to Suspended once failures run out, so
                // the state is read back after it and not assumed to be Faulted.
                if (status?.State == PluginInstanceState.Suspended)
                {
                    logger.LogError(
                        ex,
                        "Source {Id} ({Type}) failed to deploy {Failures} consecutive times; it is SUSPENDED and will not be retried automatically. Save its configuration to try again. Last error: {Error}",
                        rec.Id,
                        rec.Type,
                        status.ConsecutiveFailures,
                        ex.Message);
                }
                else
                {
                    logger.LogError(
                        ex,
                        "Source {Id} ({Type}) failed to deploy (attempt {Attempt}); marked Faulted, next attempt at {NextAttempt:O}: {Error}",
                        rec.Id,
                        rec.Type,
                        status?.ConsecutiveFailures,
                        status?.NextAttemptUtc,
                        ex.Message);
                }
            }

            return new DeployAttempt(false, failure);
        }
    }

    private async Task UndeployAsync(SourceRecord rec, bool removeState, CancellationToken ct)
    {
        SetState(rec, PluginInstanceState.Stopping);

        try
        {
            // An undeploy failure is only logged; teardown still moves the state on, so a broken
            // source can always be removed or disabled.
            await deployer.UndeployAsync(rec.Id, rec.Type, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            using (TagFor(rec))
            {
                logger.LogWarning(
                    ex,
                    "Source {Id} ({Type}) undeploy raised; continuing teardown",
                    rec.Id,
                    rec.Type);
            }
        }

        // A removal drops both the store entry and the cached record. A disable keeps them and
        // reports Disabled.
        if (removeState)
        {
            states.Remove(rec.Id);
            _records.TryRemove(rec.Id, out _);
            using (TagFor(rec))
            {
                logger.LogInformation(
                    "Source {Id} ({Name}, {Type}) undeployed and removed",
                    rec.Id,
                    rec.Name,
                    rec.Type);
            }
        }
        else
        {
            SetState(rec, PluginInstanceState.Disabled);
            using (TagFor(rec))
            {
                logger.LogInformation(
                    "Source {Id} ({Name}, {Type}) undeployed; now Disabled",
                    rec.Id,
                    rec.Name,
                    rec.Type);
            }
        }
    }

    // --- State plumbing -----------------------------------------------

    // Running records the live binding version so a later broker binding change can be
    // detected on reconcile.
    private void SetFaulted(SourceRecord rec, string reason) =>
        states.SetFaulted(rec.Id, rec.Type, reason, "", 0L);

    private void SetRunning(SourceRecord rec) =>
        states.SetRunning(rec.Id, rec.Type, "", _bindingVersionOf(rec.Type));

    private void SetState(SourceRecord rec, PluginInstanceState state) => states.SetState(rec.Id, rec.Type, state, "");

    // Keeps the UI current independent of reconcile cycles: a background failure can change
    // a source's state without any CRUD push. Fires on the store's change seam.
    private void PushStatus(string id)
    {
        PluginInstanceRuntime? status = states.Get(id);

        // No push happens for a source never handed in, or one whose record was dropped on
        // removal, even if the store still fires a change for it.
        if (status is null || !_records.TryGetValue(id, out SourceRecord? rec))
        {
            return;
        }

        SourceStatus dto = new(
            rec.Id,
            rec.Name,
            rec.Type,
            rec.Enabled,
            PluginStatusMapper.ToStatus(status, rec.Enabled));

        // The broadcast is not awaited; only its fault is observed, and that is logged so it never
        // goes unobserved.
        appHub.Clients.All.UiReceiveSourceStateChanged(dto).ContinueWith(
            t =>
            {
                using (TagFor(rec))
                {
                    logger.LogError(t.Exception, "Error broadcasting source state change for {Id}", rec.Id);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }
}
