using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Plugins;

namespace Selravo.Bridge;

/// <summary>
/// The egress pump. It opens one <b>value-hub</b> connection per distinct subscription world (a branch+domain
/// pair), leased from the <see cref="IAtlasHubConnectionPool"/>, and runs one consumer per plugin instance
/// subscription over it:
///
/// <list type="number">
///   <item>
///     <b>One scanner, many consumers.</b> This worker is the only scanner — it watches the plugin instances
///     and reconciles the set of subscription consumers. Each consumer's stream decodes its subscription's
///     rowsets (or type descriptions) into batches and enqueues them onto a <b>bounded</b> buffer; the
///     consumer's drain is the single reader and hands them on to the <see cref="EgressDispatcher"/>.
///     A full buffer suspends the stream — back-pressure instead of unbounded memory growth.
///   </item>
///   <item>
///     <b>Reconnection is the hub pool's (<see cref="IAtlasHubConnectionPool"/>).</b> Each world
///     connection is leased from the pool, which keeps it alive. When the pool reports a reconnect, every
///     stream session of that world is cancelled and restarted; each session awaits
///     <see cref="IAtlasHubConnectionLease.WaitConnectedAsync"/> before it resubscribes.
///   </item>
///   <item>
///     <b>Resets come first.</b> Every stream session enqueues a reset for its subscription before
///     anything it streams, and the drain forwards that reset to the dispatcher ahead of the session's
///     batches.
///   </item>
/// </list>
/// </summary>
/// <remarks>
/// <b>Enum value substitution</b> (<c>EnumValues</c>) happens in the drain, i.e. after
/// any hold, exactly once per batch: <i>held</i> batches keep the keys they carried when
/// they were held, and are substituted only when they are released.
/// </remarks>
public sealed class BridgeWorker : BackgroundService
{
    /// <summary>
    /// Capacity of each subscription consumer's output buffer: beyond this many queued work items, the
    /// stream's enqueue waits until the drain catches up. Bounding it is what applies back-pressure to
    /// streaming when an output is slow, instead of buffering without limit.
    /// </summary>
    private const int SubscriptionBufferCapacity = 256;

    private readonly BridgeSupervisor _manager;
    private readonly EgressDispatcher _dispatcher;
    private readonly IAtlasHubConnectionPool _pool;
    private readonly BridgeOptions _options;
    private readonly ILogger<BridgeWorker> _log;
    private readonly EgressMetadataCache? _metadata;

    /// <summary>The host token; every consumer's lifetime token is linked to it.</summary>
    private CancellationToken _stopping;

    /// <summary>
    /// Serializes every reconcile and cleanup pass (one <c>InstancesChanged</c> fan-out, one hub
    /// <c>Reconnected</c>, and the shutdown sweep). A second reconcile started mid-await would
    /// observe the first one's partially-updated tables and create a second consumer for the same
    /// instance+subscription pair.
    /// </summary>
    private readonly SemaphoreSlim _reconcileLock = new(1, 1);

    /// <summary><c>true</c> once shutdown has begun; a late <c>InstancesChanged</c> then does nothing.</summary>
    private volatile bool _stopped;

    /// <summary>
    /// Guards <c>_worlds</c>, <c>_consumers</c> and each world's consumer list, which the async reconcile
    /// path, the metadata-change handler and the synchronous <see cref="GetConnectionStatuses"/> read. It is
    /// only ever held for a short synchronous critical section — never across an <c>await</c>.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>One upstream world connection per subscription world (branch + domain).</summary>
    private readonly Dictionary<string, WorldConnection> _worlds =
        new(StringComparer.Ordinal);

    /// <summary>Running consumers keyed by (plugin instance id, subscription key).</summary>
    private readonly Dictionary<(string Instance, string Sub), SubConsumer> _consumers = new();

    /// <summary>Plugin instances whose dispatcher has been started (and not yet stopped), with the target it sends through.</summary>
    private readonly Dictionary<string, IEgressTarget> _pumpedInstances = new(StringComparer.Ordinal);

    public BridgeWorker(
        BridgeSupervisor manager,
        EgressDispatcher dispatcher,
        IAtlasHubConnectionPool pool,
        IOptions<BridgeOptions> options,
        ILogger<BridgeWorker> log,
        EgressMetadataCache? metadata = null)
    {
        _manager = manager;
        _dispatcher = dispatcher;
        _pool = pool;
        _options = options.Value;
        _log = log;
        _metadata = metadata;
        // The handler is attached here, so an InstancesChanged raised before ExecuteAsync still
        // starts a reconcile pass; StopAsync detaches it again.
        _manager.InstancesChanged += OnInstancesChanged;
    }

    /// <summary>Effective options (exposed for diagnostics).</summary>
    public BridgeOptions Options => _options;

    /// <summary>A snapshot of the live connections (read by the diagnostics page).</summary>
    public IReadOnlyList<ConnectionStatus> GetConnectionStatuses()
    {
        lock (_sync)
        {
            // The snapshot is materialized with ToArray while the lock is held, so the caller
            // never enumerates the live tables after the lock is released.
            return _worlds.Values
                .Select(w => new ConnectionStatus(
                    w.Branch,
                    w.Domain,
                    w.ConsumerCount,
                    w.Lease.Client.State.ToString(),
                    w.Consumers.Sum(c => c.Hold?.HeldRows ?? 0)))
                .ToArray();
        }
    }

    /// <summary>
    /// The worker's body: reconciles the plugin instances' subscriptions once, then leaves the work to
    /// the <see cref="BridgeSupervisor"/>'s <see cref="BridgeSupervisor.InstancesChanged"/> event (wired
    /// in the constructor) and idles until the host shuts down.
    /// </summary>
    /// <param name="stoppingToken">Host shutdown token.</param>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Consumers link their lifetime token to this field, so it must be set before the first
        // reconcile pass starts any consumer.
        _stopping = stoppingToken;
        // The first pass builds every consumer for the instances known at startup; later passes
        // run only on InstancesChanged.
        await ReconcileConnectionsAsync().ConfigureAwait(false);

        try
        {
            // Nothing else runs in this body; it waits so the service does not stop, and shutdown
            // arrives as a cancellation.
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            /* host shutting down */
        }
    }

    private void OnInstancesChanged()
    {
        // A change reported after shutdown has begun must not start a pass, because StopAsync has
        // already swept or is sweeping the tables.
        if (_stopped)
            return;

        // Fire-and-forget the async reconcile; an exception here would otherwise be unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                // This pass waits on _reconcileLock, so a burst of InstancesChanged events runs
                // its passes one after another, never side by side.
                await ReconcileConnectionsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Connection reconcile after InstancesChanged failed.");
            }
        });
    }

    /// <summary>
    /// Drives the world connections and the per-subscription consumers toward the currently-desired set,
    /// holding <see cref="_reconcileLock"/> across the whole pass. The lock makes each pass atomic
    /// against the others: the world/consumer tables only advance from one consistent snapshot to the
    /// next, so a consumer just added for the descriptor that triggered this pass can never be torn
    /// down by a concurrent pass working from an older snapshot.
    /// </summary>
    private async Task ReconcileConnectionsAsync()
    {
        await _reconcileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_stopped)
                return;

            // One snapshot of the instances drives the whole pass, so every phase works from the
            // same desired set.
            var instances = _manager.GetInstances();

            // Instance ids compare ordinally, which matches the ordinal dictionary used for
            // _pumpedInstances.
            var desiredTargets = instances.ToDictionary(i => i.Id, i => i.Target, StringComparer.Ordinal);

            // Desired: one consumer per (instance id, subscription key); desired worlds fall out of it.
            var desiredConsumers = new Dictionary<(string, string), (string InstanceId, EgressSubscription Sub)>();
            foreach (var instance in instances)
            {
                foreach (var sub in instance.Subscriptions)
                    desiredConsumers[(instance.Id, sub.Key)] = (instance.Id, sub);
            }

            // Phase 1 — retire the consumers that are gone, or whose stream shape changed (those will
            // simply be recreated in phase 4).
            foreach (var key in _consumers.Keys.ToArray())
            {
                // Teardown removes entries from _consumers, so a key taken from the snapshot may
                // already be gone by the time it is reached.
                if (!_consumers.TryGetValue(key, out var consumer))
                    continue;

                if (!desiredConsumers.TryGetValue(key, out var desired))
                {
                    await TeardownConsumerAsync(consumer).ConfigureAwait(false);
                }
                else if (StreamShapeChanged(consumer.Sub, desired.Sub))
                {
                    await TeardownConsumerAsync(consumer).ConfigureAwait(false);
                }
            }

            // Phase 2 — retire the outputs whose instance is gone, or was redeployed (a plugin reload)
            // with a new target; phase 3 then starts a fresh one for the redeployed instance.
            foreach (var (instanceId, target) in _pumpedInstances.ToArray())
            {
                // Phase 2 runs after phase 1, so the consumers of a removed instance have already
                // stopped feeding its dispatcher when the instance is removed.
                if (!desiredTargets.TryGetValue(instanceId, out var desiredTarget) || !ReferenceEquals(desiredTarget, target))
                {
                    // A removed instance is passed true here; a redeployed one, like the shutdown
                    // sweep, passes false.
                    await _dispatcher.RemoveInstanceAsync(instanceId, desiredTarget is null).ConfigureAwait(false);
                    _pumpedInstances.Remove(instanceId);
                }
            }

            // Phase 3 -  start output writers, regardless of whether the instance has subscriptions yet.
            foreach (var instance in instances)
            {
                // TryAdd returns false for an instance that is already started, so
                // AddInstance runs once per instance until phase 2 removes it.
                if (_pumpedInstances.TryAdd(instance.Id, instance.Target))
                    _dispatcher.AddInstance(instance.Id,
                        instance.Target,
                        _manager.HealthReporterFor(instance.Id));
            }

            // Phase 4 — open the world connections the missing consumers need, then start those consumers.
            foreach (var consumer in desiredConsumers)
            {
                var (instanceId, sub) = consumer.Value;
                // A consumer that survived phase 1 was just checked by StreamShapeChanged.
                if (!_consumers.ContainsKey(consumer.Key))
                {
                    // Phase 3 has already run, so the instance's dispatcher exists before its
                    // first batch can arrive.
                    var world = GetOrCreateWorld(sub.Branch, sub.Domain);
                    StartConsumer(world, instanceId, sub);
                }
            }
        }
        finally
        {
            _reconcileLock.Release();
        }
    }

    /// <summary>
    /// <c>true</c> when the shape-affecting settings a running consumer captured at start differ from
    /// what a new subscription with the same key would stream, so the next pass recreates it.
    /// </summary>
    /// <param name="running">The subscription each running consumer captured at start.</param>
    /// <param name="desired">The subscription the plugin currently has under the same key.</param>
    internal static bool StreamShapeChanged(EgressSubscription running, EgressSubscription desired)
        => running.EmitFullRow != desired.EmitFullRow
           || running.IncludeWatermarks != desired.IncludeWatermarks
           || (running.EnumValues != desired.EnumValues)
           || !running.DestinationTemplates.SequenceEqual(desired.DestinationTemplates, StringComparer.Ordinal);

    private WorldConnection GetOrCreateWorld(string branch, string domain)
    {
        // One world covers each branch and domain pair; for example, branch "a" and domain "b"
        // give the key "a|b", and every subscription with that pair shares a single lease.
        string key = branch + "|" + domain;
        // Reconcile passes are serialized, so the lookup and the later insert cannot race with
        // another creation of the same world.
        if (_worlds.TryGetValue(key, out var existing))
            return existing;

        // The lease is returned through ReleaseWorldAsync once the world's last consumer has been
        // torn down.
        var lease = _pool.Borrow(branch, domain);
        var world = new WorldConnection(key, branch, domain, lease);

        // Whenever the pool reconnects this world, its subscription streams are re-established.
        world.ReconnectedHandler = () => OnWorldReconnectedAsync(world);
        lease.Reconnected += world.ReconnectedHandler;

        // Held rows of this world are re-checked whenever the target-metadata cache changes for it.
        var metadata = _metadata;
        if (metadata is not null)
        {
            world.ChangedHandler = (branch_, domain_) =>
            {
                // The cache raises Changed for every branch and domain, so each world filters for
                // its own pair before acting.
                if (branch_ == world.Branch && domain_ == world.Domain)
                    OnMetadataChanged(world);
            };
            metadata.Changed += world.ChangedHandler;
        }
        // Published under the sync root so the diagnostics reader sees a complete, consistent table.
        lock (_sync)
        {
            // The world becomes visible to the diagnostics reader only after both hooks are
            // attached.
            _worlds[key] = world;
        }

        return world;
    }

    private void StartConsumer(WorldConnection world,
        string instanceId,
        EgressSubscription sub)
    {
        // This becomes the consumer's LifetimeCts: host shutdown or TeardownConsumerAsync cancels
        // both the stream and the drain through it.
        var ct = CancellationTokenSource.CreateLinkedTokenSource(_stopping);

        // The consumer's output buffer. Bounded: when full, enqueues wait until the drain catches up —
        // the back-pressure that bounds this upstream work instead of growing memory.
        var buffer = Channel.CreateBounded<ConsumerWorkItem>(new BoundedChannelOptions(SubscriptionBufferCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,     // only the drain loop reads
            SingleWriter = false     // the stream session and the metadata-change recheck enqueue items
        });

        // The metadata view and the hold stage exist before the consumer is published.
        _metadata?.Track(world.Branch, world.Domain, sub);
        var metadata = _metadata?.View(world.Branch, world.Domain);
        // The hold stage may be null, and every path through the drain and the metadata handler
        // checks for that.
        var hold = EgressHoldStage.For(sub, metadata, _options.HeldRowsPerInstance, _log);

        var consumer = new SubConsumer(instanceId, sub, world, ct, buffer, metadata, hold);
        // Publish the consumer to the diagnostics reader under the sync root, but start its threads outside
        // the lock so the long-running drain/stream tasks don't hold it.
        lock (_sync)
        {
            // A stored consumer marks its key as present, so a later phase 4 does not start a
            // second one for the same key.
            _consumers[(instanceId, sub.Key)] = consumer;
            world.Consumers.Add(consumer);
            // ConsumerCount must change together with the Consumers list; teardown releases the
            // world when it falls to zero.
            world.ConsumerCount++;
        }

        // The drain — one task for the consumer's whole life. It delivers this subscription's resets
        // (each stream session writes its reset before anything it streams), holds metadata-dependent
        // batches, and substitutes enum values; so ordering is deliberate.
        consumer.DrainTask = Task.Run(() => DrainConsumerAsync(consumer));

        StartStreamSession(consumer);
    }

    /// <summary>
    /// Starts one stream session. Called at consumer creation and by
    /// <see cref="RestartStreamSessionAsync"/> after the old session is cancelled and joined.
    /// </summary>
    private void StartStreamSession(SubConsumer consumer)
    {
        // The session token is linked to the lifetime token, so a teardown also stops the session,
        // while a reconnect can cancel just the session.
        consumer.StreamCts = CancellationTokenSource.CreateLinkedTokenSource(consumer.LifetimeCts.Token);
        var ct = consumer.StreamCts.Token;
        // Capturing ct rather than reading StreamCts later keeps this session on its own token
        // after a restart replaces StreamCts.
        consumer.StreamTask = Task.Run(() => RunStreamAsync(consumer, ct));
    }

    /// <summary>
    /// One stream session of a subscription: awaits a live connection, enqueues the subscription's
    /// reset, then subscribes the right endpoint and feeds the consumer's buffer — a description
    /// subscription with type-description batches, every other mode with <see cref="ValueRowSetDto"/>
    /// batches. A faulted session is not restarted in place; the next reconnect of its world restarts it.
    /// </summary>
    private async Task RunStreamAsync(SubConsumer consumer, CancellationToken ct)
    {
        var sub = consumer.Sub;
        try
        {
            // The session waits here for a live connection, both at first start and after a
            // reconnect.
            await consumer.World.Lease.WaitConnectedAsync(ct).ConfigureAwait(false);

            // Announce the (re)established subscription downstream ahead of anything this session streams.
            await consumer.Buffer.Writer.WriteAsync(new ResetWork(sub), ct).ConfigureAwait(false);

            _log.LogInformation(
                "Subscribing (instance '{Id}', mode {Mode}, {Branch}/{Domain}).",
                consumer.InstanceId,
                sub.Mode,
                sub.Branch,
                sub.Domain);

            // Description mode uses a separate stream and a separate batch type; every other mode
            // goes through StreamRowSetsAsync.
            if (sub.Mode == SubscriptionMode.TypeDescription)
            {
                await StreamDescriptionsAsync(consumer, ct).ConfigureAwait(false);
                return;
            }

            // When the upstream sequence ends without an error, the session ends too and is not
            // restarted until the world reconnects.
            await StreamRowSetsAsync(consumer, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            /* host shutting down */
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "Subscription stream faulted (instance '{Id}', '{Key}'); awaiting reconnect to re-establish.",
                consumer.InstanceId,
                sub.Key);
            // The pool re-establishes the connection and fires Reconnected; OnWorldReconnectedAsync
            // then restarts this session.
        }
    }

    private async Task StreamRowSetsAsync(SubConsumer consumer, CancellationToken ct)
    {
        var sub = consumer.Sub;

        IAsyncEnumerable<ValueRowSetDto> rowSets = sub.Mode switch
        {
            SubscriptionMode.InstanceProperty =>
                consumer.World.Client.SubscribeToInstancePropertyAsync(
                    sub.InstanceUri!, sub.PropertyUri!, sub.IncludeWatermarks, ct),

            SubscriptionMode.Instance =>
                consumer.World.Client.SubscribeToInstanceAsync(
                    sub.InstanceUri!, sub.EmitFullRow, sub.IncludeWatermarks, ct),

            SubscriptionMode.TypeProperty =>
                consumer.World.Client.SubscribeToInstancePropertyOfTypeAsync(
                    sub.TypeUri!, sub.PropertyUri!, sub.IncludeWatermarks, ct),

            SubscriptionMode.Type =>
                consumer.World.Client.SubscribeToInstanceOfTypeAsync(
                    sub.TypeUri!, sub.EmitFullRow, sub.IncludeWatermarks, ct),

            _ => throw new NotSupportedException($"Subscription mode {sub.Mode} is not supported.")
        };

        await foreach (var set in rowSets.WithCancellation(ct).ConfigureAwait(false))
        {
            EgressBatch batch;
            try
            {
                // Metadata is attached to the batch here, so the hold stage and the substitution
                // can consult this consumer's view later.
                batch = new EgressBatch(sub, EgressRowSetDecoder.Decode(set, sub), set)
                {
                    Metadata = consumer.Metadata
                };
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "Failed to decode a rowset for instance '{Id}' subscription '{Key}'; skipping it.",
                    consumer.InstanceId,
                    sub.Key);
                // One rowset that cannot be decoded is logged and dropped, and the stream keeps
                // going with the next one.
                continue;
            }

            // The cache notes the batch's instances before the batch is queued, so a metadata
            // change can already be on its way while the batch waits in the buffer.
            _metadata?.NoteInstances(sub.Branch, sub.Domain, batch);

            // When the buffer is full, this write waits; that wait is what slows the upstream
            // enumeration.
            await consumer.Buffer.Writer.WriteAsync(new RowSetWork(batch), ct)
                .ConfigureAwait(false);
        }
    }

    private async Task StreamDescriptionsAsync(SubConsumer consumer, CancellationToken ct)
    {
        var sub = consumer.Sub;
        var descriptions = consumer.World.Client.SubscribeToTypeDescriptionAsync(sub.TypeUri!, ct);

        await foreach (var desc in descriptions.WithCancellation(ct).ConfigureAwait(false))
        {
            EgressDescriptionBatch batch;
            try
            {
                batch = new EgressDescriptionBatch(sub, desc, EgressDescriptionBatch.Flatten(desc))
                {
                    Metadata = consumer.Metadata
                };
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "Failed to flatten a type description for instance '{Id}' subscription '{Key}'; skipping it.",
                    consumer.InstanceId,
                    sub.Key);
                // A description that cannot be flattened is dropped like an undecodable rowset,
                // and the stream keeps going.
                continue;
            }

            await consumer.Buffer.Writer.WriteAsync(new DescriptionWork(batch), ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The target-metadata <see cref="EgressMetadataCache.Changed"/> handler, called on the
    /// cache's refresh thread (which must not be blocked): bumps every held consumer's change
    /// counter — its drain re-checks its held batches against the cache's new state — and prods
    /// (non-blocking) any drain that is idle but still holding rows.
    /// </summary>
    private void OnMetadataChanged(WorldConnection world)
    {
        // Under the sync root: a consumer is removed from its world under this lock, and a late
        // change must not bump (or prod) a consumer that is already gone.
        lock (_sync)
        {
            // The world's consumer list changes under this same lock, so this loop sees no
            // consumer that has already been torn down.
            foreach (var consumer in world.Consumers)
            {
                var hold = consumer.Hold;
                if (hold is null)
                    continue;

                // The version is raised even when nothing is held, so the drain's comparison also
                // covers rows held after this point.
                Interlocked.Increment(ref consumer.ChangeVersion);

                // At most one RecheckWork waits in the buffer at a time: the exchange claims the
                // marker, and TryWrite never blocks the cache thread.
                if (hold.HasHeld
                    && Interlocked.Exchange(ref consumer.RecheckPending, 1) != 1
                    && !consumer.Buffer.Writer.TryWrite(RecheckWork.Instance))
                {
                    // The buffer is full; the drain re-checks after the items already queued.
                    Volatile.Write(ref consumer.RecheckPending, 0);
                }
            }
        }
    }

    /// <summary>
    /// The drain: the single reader of the consumer's output buffer. A reset reaches the dispatcher
    /// ahead of its session's first batch (each stream session enqueues its reset before subscribing,
    /// and this loop awaits each item fully before reading the next). Enum values are substituted
    /// here — after any hold — so held rows carry the key they arrived with; this loop's ordering
    /// (reset first, hold before substitution) is therefore load-bearing.
    /// </summary>
    private async Task DrainConsumerAsync(SubConsumer consumer)
    {
        // The drain ends on the lifetime token, not on the session token, so a reconnect restart
        // does not interrupt it.
        var ct = consumer.LifetimeCts.Token;
        var hold = consumer.Hold;
        var rows = new List<EgressBatch>();
        var descriptions = new List<EgressDescriptionBatch>();

        // The value of ChangeVersion last seen by this drain (written and compared only here, so
        // no torn read); a difference from the current value means the cache changed since then.
        int checkedVersion = 0;

        try
        {
            await foreach (var item in consumer.Buffer.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                switch (item)
                {
                    case ResetWork reset:
                        // Held rows belong to the previous run; drop them before announcing the reset.
                        hold?.Clear();

                        await _dispatcher.EnqueueResetAsync(
                            consumer.InstanceId,
                            reset.Sub,
                            ct).ConfigureAwait(false);
                        break;

                    case RowSetWork { Batch: var batch }:
                        // Without a hold stage the batch goes on as it is, and enum values are not
                        // substituted on this path.
                        if (hold is null)
                        {
                            // No hold stage: the batch is enqueued as it is.
                            await _dispatcher.EnqueueRowSetAsync(consumer.InstanceId, batch, ct)
                                .ConfigureAwait(false);
                            break;
                        }

                        // Admit either keeps the batch or moves releasable batches into rows;
                        // DeliverAsync then sends whatever rows now holds.
                        hold.Admit(batch, rows);
                        await DeliverAsync(consumer, rows, descriptions, ct).ConfigureAwait(false);
                        break;

                    case DescriptionWork { Batch: var batch }:
                        if (hold is null)
                        {
                            await _dispatcher.EnqueueDescriptionAsync(consumer.InstanceId, batch, ct)
                                .ConfigureAwait(false);
                            break;
                        }

                        hold.Admit(batch, descriptions);
                        await DeliverAsync(consumer, rows, descriptions, ct).ConfigureAwait(false);
                        break;

                    case RecheckWork:
                        // Release the one-slot marker before checking. A metadata notification that
                        // races this statement either raises the version (caught below) or requeues.
                        Volatile.Write(ref consumer.RecheckPending, 0);
                        break;
                }

                // Re-check the held batches whenever the metadata cache changed since the last pass.
                if (hold is not null)
                {
                    int version = Volatile.Read(ref consumer.ChangeVersion);
                    // When nothing is held there is nothing to re-check; the version is still
                    // taken, so an old change does not cause a pointless recheck later.
                    if (hold.HasHeld && version != checkedVersion)
                    {
                        hold.Recheck(rows, descriptions);
                        await DeliverAsync(consumer, rows, descriptions, ct).ConfigureAwait(false);
                    }

                    checkedVersion = version;
                }
            }
        }
        catch (OperationCanceledException)
        {
            /* host shutting down */
        }
        catch (Exception ex)
        {
            // A faulted drain stops reading, so later writes back up in the bounded buffer until
            // teardown.
            _log.LogError(ex,
                "Drain failed for instance '{Id}' subscription '{Key}'.",
                consumer.InstanceId, consumer.Sub.Key);
        }
    }

    /// <summary>
    /// Substitutes enum keys and enqueues a released set batch by batch — in the <i>same order</i>
    /// the hold released them — then clears the lists for the next burst.
    /// </summary>
    private async Task DeliverAsync(
        SubConsumer consumer,
        List<EgressBatch> rows,
        List<EgressDescriptionBatch> descriptions,
        CancellationToken ct)
    {
        try
        {
            // Rows are sent before descriptions, each list in the order the hold put batches into
            // it.
            foreach (var batch in rows)
            {
                var substituted = SubstituteEnumValues(consumer, batch);

                // The await applies the dispatcher's own back-pressure, so the drain reads nothing
                // more until this batch is accepted.
                await _dispatcher.EnqueueRowSetAsync(consumer.InstanceId, substituted, ct)
                    .ConfigureAwait(false);
            }

            foreach (var batch in descriptions)
            {
                await _dispatcher.EnqueueDescriptionAsync(consumer.InstanceId, batch, ct)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // The lists are cleared even when an enqueue throws, so the same batches are never
            // sent twice by a later delivery.
            rows.Clear();
            descriptions.Clear();
        }
    }

    /// <summary>
    /// Replaces every cached enum-member key in the batch according to the subscription's
    /// <see cref="EgressSubscription.EnumValues"/> mode, warning once per distinct
    /// (enumeration type, key) pair per subscription when a known enumeration has no member
    /// with the key (the key is written as it is), and logging once per batch when the cache has no
    /// members at all for any of the batch's enumeration types (the keys are written as they are).
    /// </summary>
    private EgressBatch SubstituteEnumValues(SubConsumer consumer, EgressBatch batch)
    {
        // With EnumValues set to Key the batch is returned unchanged, and no lookup or warning
        // happens.
        if (batch.Subscription.EnumValues == EgressEnumValues.Key)
            return batch;

        var result = EgressEnumValueSubstitution.Apply(batch, out var uncachedEnumTypes,
            (enumType, key) =>
            {
                // Bounded: once a (type, key) pair was reported it is not reported again over
                // the subscription's life, and at most MaxWarnedUnknownKeys pairs are reported.
                if (consumer.WarnedUnknownKeys.Count >= MaxWarnedUnknownKeys
                    || !consumer.WarnedUnknownKeys.Add((enumType, key)))
                {
                    return;
                }

                _log.LogWarning(
                    "Subscription '{Name}': enumeration type '{EnumType}' has no member with key '{Key}', " +
                    "so the key is written as it is.",
                    consumer.Sub.Name, enumType, key);
            });

        // Uncached enumeration types are logged once per batch at debug level, not once per key.
        if (uncachedEnumTypes.Count > 0)
        {
            _log.LogDebug(
                "Subscription '{Name}': the members of {EnumTypes} were not cached when a batch was " +
                "delivered; its keys were written as they are.",
                consumer.Sub.Name, string.Join(", ", uncachedEnumTypes));
        }

        return result;
    }

    private const int MaxWarnedUnknownKeys = 1000;

    /// <summary>
    /// The pool's <c>Reconnected</c> handler of a world: cancels and restarts the stream session of
    /// every consumer of that world, serialized with the reconcile passes.
    /// </summary>
    private async Task OnWorldReconnectedAsync(WorldConnection world)
    {
        // Taking the reconcile lock keeps a restart from running alongside a pass that is tearing
        // down or creating consumers of this world.
        await _reconcileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_stopped)
                return;

            SubConsumer[] consumers;
            lock (_sync)
            {
                // The consumer list is copied under _sync and the restarts then run outside the
                // lock, because they await.
                consumers = _consumers.Values
                    .Where(c => ReferenceEquals(c.World, world))
                    .ToArray();
            }

            _log.LogInformation(
                "Value-hub reconnected ({Branch}/{Domain}); re-establishing {Count} subscription stream(s).",
                world.Branch,
                world.Domain,
                consumers.Length);

            // The sessions are restarted one after another; each old session has ended before its
            // replacement starts.
            foreach (var consumer in consumers)
                await RestartStreamSessionAsync(consumer).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "Re-establishing streams after reconnect failed ({Branch}/{Domain}).",
                world.Branch,
                world.Domain);
        }
        finally
        {
            _reconcileLock.Release();
        }
    }

    /// <summary>
    /// Cancels and joins the consumer's current stream session, then starts a new one unless the
    /// consumer itself is being torn down.
    /// </summary>
    private async Task RestartStreamSessionAsync(SubConsumer consumer)
    {
        var oldCts = consumer.StreamCts;
        if (oldCts is not null)
        {
            // The old session is cancelled and then joined, so the old and new sessions never
            // write into the same buffer at the same time.
            oldCts.Cancel();

            var streamTask = consumer.StreamTask;
            if (streamTask is not null)
            {
                try
                {
                    await streamTask.ConfigureAwait(false);
                }
                catch
                {
                    /* the session logs its own faults */
                }
            }

            // The old token source is disposed only after its session has ended, so nothing still
            // observes it.
            oldCts.Dispose();
            consumer.StreamCts = null;
            consumer.StreamTask = null;
        }

        // If a teardown has cancelled the lifetime, no new session starts, which keeps the buffer
        // from getting a writer after completion.
        if (consumer.LifetimeCts.IsCancellationRequested)
            return;

        StartStreamSession(consumer);
    }

    /// <summary>
    /// Stops a consumer: cancels it, joins its stream, completes its buffer and joins its drain, then
    /// unregisters it and releases its world once no consumer uses it any more.
    /// </summary>
    private async Task TeardownConsumerAsync(SubConsumer consumer)
    {
        // Cancelling the lifetime stops the stream session through its linked token and also ends
        // the drain's read loop.
        consumer.LifetimeCts.Cancel();

        var streamTask = consumer.StreamTask;
        if (streamTask is not null)
        {
            try
            {
                // The stream is joined before the buffer is completed, so no write can arrive
                // after completion.
                await streamTask.ConfigureAwait(false);
            }
            catch
            {
                /* the session logs its own faults */
            }
        }

        // TryComplete does not throw when the channel is already completed.
        consumer.Buffer.Writer.TryComplete();

        var drainTask = consumer.DrainTask;
        if (drainTask is not null)
        {
            try
            {
                await drainTask.ConfigureAwait(false);
            }
            catch
            {
                /* the drain logs its own faults */
            }
        }

        // Both token sources are disposed only after both tasks have ended.
        consumer.StreamCts?.Dispose();
        consumer.LifetimeCts.Dispose();
        _metadata?.Untrack(consumer.World.Branch, consumer.World.Domain, consumer.Sub);

        var world = consumer.World;
        bool releaseWorld = false;
        lock (_sync)
        {
            // The key is removed from _consumers only at the end, so phase 4 of a later pass can
            // start a new consumer for it.
            _consumers.Remove((consumer.InstanceId, consumer.Sub.Key));
            world.Consumers.Remove(consumer);
            world.ConsumerCount--;
            // The last consumer of a world removes the world from the table under the lock, and
            // the lease is released after the lock is left.
            if (world.ConsumerCount <= 0)
            {
                _worlds.Remove(world.Key);
                releaseWorld = true;
            }
        }

        // ReleaseWorldAsync awaits, so it runs outside the lock; a later GetOrCreateWorld for the
        // same pair borrows a new lease.
        if (releaseWorld)
            await ReleaseWorldAsync(world).ConfigureAwait(false);
    }

    /// <summary>Detaches a world's hooks and returns its lease to the pool.</summary>
    private async Task ReleaseWorldAsync(WorldConnection world)
    {
        var reconnectedHandler = world.ReconnectedHandler;
        if (reconnectedHandler is not null)
            world.Lease.Reconnected -= reconnectedHandler;

        var changedHandler = world.ChangedHandler;
        if (changedHandler is not null)
        {
            var metadata = _metadata;
            if (metadata is not null)
                metadata.Changed -= changedHandler;
        }

        await world.Lease.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Shutdown sweep: stops reacting to instance changes, tears down every consumer and removes every
    /// instance from the dispatcher before the base service stops.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The flag is set before the handler is detached, so an event already under way sees it
        // and returns; a pass that is waiting on the lock sees it too.
        _stopped = true;
        _manager.InstancesChanged -= OnInstancesChanged;

        // The sweep waits for any running pass or reconnect restart to finish before it reads the
        // tables.
        await _reconcileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The consumers are torn down before the instances are removed, so no batch reaches a
            // dispatcher instance that has already been removed.
            foreach (var consumer in _consumers.Values.ToArray())
                await TeardownConsumerAsync(consumer).ConfigureAwait(false);

            foreach (var instanceId in _pumpedInstances.Keys.ToArray())
            {
                // The sweep passes false here, where phase 2 passes true for a removed instance.
                await _dispatcher.RemoveInstanceAsync(instanceId, false).ConfigureAwait(false);
                _pumpedInstances.Remove(instanceId);
            }
        }
        finally
        {
            _reconcileLock.Release();
        }

        // base.StopAsync runs after the sweep, and the sweep has already ended every consumer
        // task.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Internal work item exchanged between a consumer's stream session and its drain loop over a
    /// <c>Channel</c>. A closed hierarchy (item cases never leak beyond this file) with
    /// record identity for the reset/row-set/description payloads.
    /// </summary>
    private abstract record ConsumerWorkItem;

    /// <summary>
    /// A subscription <i>reset</i>, enqueued by each stream session ahead of anything it streams.
    /// </summary>
    private sealed record ResetWork(EgressSubscription Sub) : ConsumerWorkItem;

    /// <summary>A decoded value batch to hold, substitute and enqueue downstream.</summary>
    private sealed record RowSetWork(EgressBatch Batch) : ConsumerWorkItem;

    /// <summary>A flattened type-description batch to hold and enqueue downstream.</summary>
    private sealed record DescriptionWork(EgressDescriptionBatch Batch) : ConsumerWorkItem;

    /// <summary>
    /// A target-metadata cache change, written by <see cref="OnMetadataChanged"/>: the drain proceeds 
    /// past it to its bookkeeping tail, re-checking its held rows against the cache's new state. Its
    /// content carries nothing — the drain's own change counter is compared — so one per subscription
    /// suffices.
    /// </summary>
    private sealed record RecheckWork : ConsumerWorkItem
    {
        /// <summary>The one and only recheck item content.</summary>
        public static readonly RecheckWork Instance = new();
    }

    /// <summary>
    /// A pooled world connection: one <see cref="IAtlasHubConnectionLease"/> and the consumers
    /// whose stream runs over it.
    /// </summary>
    private sealed class WorldConnection
    {
        public WorldConnection(
            string key,
            string branch,
            string domain,
            IAtlasHubConnectionLease lease)
        {
            Key = key;
            Branch = branch;
            Domain = domain;
            Lease = lease;
        }

        /// <summary>
        /// The key is branch + "|" + domain, the entry under which the world sits in _worlds.
        /// </summary>
        public string Key { get; }

        public string Branch { get; }

        public string Domain { get; }

        /// <summary>The pooled connection handle; the client by which subscriptions of this world are opened.</summary>
        public IAtlasHubConnectionLease Lease { get; }

        /// <summary>The lease's client.</summary>
        public IAtlasClient Client => Lease.Client;

        /// <summary>Running consumers of this connection (the <see cref="ConnectionStatus"/> subscription count for it).</summary>
        public int ConsumerCount { get; set; }

        /// <summary>
        /// This world's reconnection hook (the lease's <c>Reconnected</c> event),
        /// held so it can be detached again when the world is torn down.
        /// </summary>
        public Func<Task>? ReconnectedHandler { get; set; }

        /// <summary>
        /// This world's target-metadata change hook, held so it can be detached again when the
        /// world is torn down (a later world for the same domain would otherwise receive
        /// duplicate notifications).
        /// </summary>
        public Action<string, string>? ChangedHandler { get; set; }

        /// <summary>
        /// The consumers backed by this world, in creation order.
        /// </summary>
        public List<SubConsumer> Consumers { get; } = new();
    }

    /// <summary>
    /// The scanner's per-subscription unit: the bounded output buffer, the drain loop that is its
    /// single reader, and the upstream stream producing into it. Holds the context (subscription
    /// descriptor, world connection, target metadata) the stream and the drain need.
    /// </summary>
    private sealed class SubConsumer
    {
        /// <summary>
        /// The bumps of the target-metadata cache's <c>Changed</c> event: the drain re-checks 
        /// its held batches against the cache's then-current state.
        /// </summary>
        public int ChangeVersion;

        /// <summary>
        /// A cross-thread coalescing marker. The metadata-cache thread writes it <c>1</c>; the drain
        /// resets it, as does the cache thread when the recheck item could not be written. Prevents
        /// the recheck item from filling the bounded output buffer with identical markers.
        /// </summary>
        public int RecheckPending;

        /// <summary>
        /// (enumeration type, key) pairs already reported as unknown-key warnings — bounded at
        /// <see cref="MaxWarnedUnknownKeys"/>; only the drain touches it.
        /// </summary>
        public HashSet<(string EnumType, string Key)> WarnedUnknownKeys { get; } = new();

        public SubConsumer(
            string instanceId,
            EgressSubscription sub,
            WorldConnection world,
            CancellationTokenSource lifetimeCts,
            Channel<ConsumerWorkItem> buffer,
            IEgressMetadata? metadata,
            EgressHoldStage? hold)
        {
            InstanceId = instanceId;
            Sub = sub;
            World = world;
            LifetimeCts = lifetimeCts;
            Buffer = buffer;
            Metadata = metadata;
            Hold = hold;
        }

        /// <summary>
        /// The metadata-hold stage (cleared on every reset); <c>null</c> when the subscription needs no hold.
        /// </summary>
        public EgressHoldStage? Hold { get; }

        /// <summary>The plugin instance that owns this subscription (the fan-out key).</summary>
        public string InstanceId { get; }

        /// <summary>The plugin's subscription descriptor (identifies the endpoint to stream from).</summary>
        public EgressSubscription Sub { get; }

        /// <summary>The world connection this consumer streams over.</summary>
        public WorldConnection World { get; }

        /// <summary>Target-metadata view for emit-time substitution, or <c>null</c> without a metadata cache.</summary>
        public IEgressMetadata? Metadata { get; }

        /// <summary>Host-shutdown or teardown cancellation for everything this consumer feeds downstream.</summary>
        public CancellationTokenSource LifetimeCts { get; }

        /// <summary>The bounded output buffer — the back-pressure mechanism between producer and the dispatcher.</summary>
        public Channel<ConsumerWorkItem> Buffer { get; }

        /// <summary>The drain's task, joined by teardown after its buffer completes (<c>null</c> right after construction).</summary>
        public Task? DrainTask { get; set; }

        /// <summary>One stream session's cancellation (<c>null</c> between a cancel and its re-create).</summary>
        public CancellationTokenSource? StreamCts { get; set; }

        /// <summary>This session's stream task.</summary>
        public Task? StreamTask { get; set; }
    }
}
