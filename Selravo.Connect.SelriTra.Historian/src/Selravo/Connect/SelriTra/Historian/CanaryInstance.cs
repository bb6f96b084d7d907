using Google.Protobuf.Collections;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.SelriTra.Historian;

/// <summary>
/// A configured Canary connection: health check + config reload + the datasource surface. Catalog paths are resolved
/// from the configured options; tag lists and tag data are fetched from the server over gRPC on demand.
///
/// <para><b>Datasource surface:</b> catalog browsing, per-tag residual rowsets, on-demand per-tag preview, and live
/// subscriptions: see <see cref="Subscribe"/>, <see cref="Unsubscribe"/>, <see cref="AttachSink"/>.</para>
/// </summary>
internal sealed class CanaryInstance : IConnectorPlugin, IPluginInstance, IAsyncDisposable, IDatasource, IConnectablePlugin
{
    private readonly IConnectorPluginContext _context;
    private readonly ILogger<CanaryInstance> _log;
    private readonly IDisposable _configSubscription;
    private readonly Func<CanaryOptions, ILoggerFactory?, ICanaryClient> _clientFactory;
    private readonly IConnectorHeartbeatScheduler _heartbeat;

    // Held under _stateLock; swapped on a material reconfiguration. Snapshot it for the duration of a call.
    private CanaryOptions _opts;
    private ICanaryClient _client;
    private CanaryCatalogResult _catalog;

    // Attached by the host; read and written under _stateLock.
    private ISubscriptionSink? _sink;

    // Set (under _subLock) at DisposeAsync entry — read inside _subLock to gate every Subscribe/Unsubscribe call and every
    // stream_task / background-task assignment so nothing slips past disposal.
    private volatile bool _disposed;

    /// <summary>How many rows the per-leaf preview surfaces. Spec: show the most recent N rows the residual would carry.</summary>
    private const int PreviewRowCap = 50;

    public CanaryInstance(IConnectorPluginContext context, CanaryOptions opts, ILogger<CanaryInstance> log)
        : this(context, opts, log, DefaultClientFactory) { }

    /// <summary>Test-friendly ctor: lets unit tests substitute a mocked <see cref="ICanaryClient"/> per-Options.</summary>
    internal CanaryInstance(
        IConnectorPluginContext context,
        CanaryOptions opts,
        ILogger<CanaryInstance> log,
        Func<CanaryOptions, ILoggerFactory?, ICanaryClient> clientFactory)
        : this(context, opts, log, clientFactory, heartbeatSchedulerFactory: null) { }

    // Guards _opts, _client, _catalog and _sink.
    private readonly object _stateLock = new();

    // Guards every subscription data structure (_subToTag, _tagToSubs, _tagStreams, _tagDataType, _backgroundTasks) and the
    // _disposed check that gates mutation alongside it. A single coarse lock, never held across an await.
    private readonly object _subLock = new();

    // Concurrent read path for FanOutUpdate; mutations under _subLock still keep these in sync.
    private readonly ConcurrentDictionary<Guid, string> _subToTag = new();
    private readonly ConcurrentDictionary<string, ImmutableHashSet<Guid>> _tagToSubs = new();

    // Per-tag Update-stream tasks: exactly one live stream per distinct tag (M10 fan-out); plain Dictionary because every
    // read AND write happens under _subLock.
    private readonly Dictionary<string, TagStream> _tagStreams = new(StringComparer.Ordinal);

    // Last-seen DataType per tag, carried from the snapshot point to fan-out pushes.
    private readonly ConcurrentDictionary<string, string?> _tagDataType = new();

    // Tracked background tasks (per-tag snapshot pushes + stream-drain on disconnect). Disjoint from _tagStreams tasks.
    // Disposal awaits this set before closing each tag stream.
    private readonly HashSet<Task> _backgroundTasks = new();

    internal CanaryInstance(
        IConnectorPluginContext context,
        CanaryOptions opts,
        ILogger<CanaryInstance> log,
        Func<CanaryOptions, ILoggerFactory?, ICanaryClient> clientFactory,
        Func<Action<Guid, long>, IConnectorHeartbeatScheduler>? heartbeatSchedulerFactory)
    {
        _context = context;
        _log = log;
        _clientFactory = clientFactory;

        // Options are clamped before the client and catalog are built, so both see the same
        // bounded values.
        CanaryOptionsValidation.ClampInPlace(opts, log, context.Id);
        _opts = opts;
        _client = clientFactory(opts, context.LoggerFactory);
        _catalog = CanaryCatalog.Build(context.Id, opts, log);

        // The subscription is made before the heartbeat scheduler is assigned, so a very early
        // config callback runs with _heartbeat still null. Only its fault path would touch it, and
        // that path has nothing to sweep.
        _configSubscription = context.OnConfigChange(OnConfigChanged);

        heartbeatSchedulerFactory ??= push => new ConnectorHeartbeatScheduler(push);
        _heartbeat = heartbeatSchedulerFactory(PushWatermark);
    }

    /// <summary>Heartbeat callback: forwards a watermark for <paramref name="subscriptionId"/> to the attached sink.</summary>
    private void PushWatermark(Guid subscriptionId, long watermarkT)
    {
        var sink = SinkSnapshot();
        if (sink is null) return;
        try
        {
            sink.OnWatermark(subscriptionId, watermarkT);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canary sink.OnWatermark threw for {SubscriptionId}.", subscriptionId);
        }
    }

    // ----- IConnectorPlugin -------------------------------------------------------------------

    public string Id => _context.Id;
    public IDatasource Datasource => this;

    public event Action<IConnectorPlugin>? DescriptorsChanged;

    // ----- IDatasource (M6) -------------------------------------------------------------------

    /// <summary>
    /// M6: the eager advertised set is now the frozen catalog/topic binding paths plus any residual wire templates
    /// (per-tag fan-out). An empty connection (no telemetry resolved yet) still returns nothing — the explorer's lazy roots
    /// stand in until the next catalog rebuild.
    /// </summary>
    public IReadOnlyList<DatasourceDescriptor> Describe()
    {
        CanaryCatalogResult catalog;
        lock (_stateLock)
        {
            catalog = _catalog;
        }
        // Both sets empty means no descriptor at all, rather than a descriptor with empty lists.
        if (catalog.BindingPaths.Count == 0 && catalog.WireTemplates.Count == 0)
            return Array.Empty<DatasourceDescriptor>();
        return new[]
        {
            new DatasourceDescriptor("canary:" + Id, Array.Empty<ParameterDescriptor>(),
                catalog.BindingPaths.ToArray(), catalog.WireTemplates.ToArray()),
        };
    }

    /// <summary>M6: residual-fidelity rangefeed. Tag templates emit the tag's points over the resolved time window;
    /// catalog and node paths emit the tag list for their topic/node.</summary>
    public ConnectorRangeResponse GetRange(ConnectorRangeRequest request)
    {
        ICanaryClient client;
        CanaryCatalogResult catalog;
        CanaryOptions opts;
        lock (_stateLock)
        {
            client = _client;
            catalog = _catalog;
            opts = _opts;
        }

        // A catalog resolution takes precedence over templates, so a path that matches both is
        // served as a tag list.
        if (catalog.Resolutions.TryGetValue(request.BindingPath, out var resolution))
            return GetCatalogRange(client, resolution, request);

        foreach (var template in catalog.Templates)
        {
            if (template.TryMatch(request.BindingPath, out var tag))
                return GetTagDataRange(opts, client, tag!, request);
        }

        return EmptyResidualResponse(request);
    }

    private ConnectorRangeResponse GetTagDataRange(
        CanaryOptions opts, ICanaryClient client, string tag, ConnectorRangeRequest request)
    {
        // Time window resolution: both bounds present -> use them; only lower -> [lower, now]; only upper ->
        // [upper-lookback, upper]; no Timestamp comparisons at all -> [now-lookback, now]. Bounds are read from
        // the request's pushdown predicate.
        var (lo, hi) = TimestampBounds.Extract(request.Pushdown.Predicate);
        // TimestampBounds.Extract uses long.MinValue and long.MaxValue as "no bound". Any other
        // value is read as DateTime ticks, so a bound outside the DateTime tick range would make
        // the DateTime constructor throw here, outside the try.
        bool hasLo = lo > long.MinValue;
        bool hasHi = hi < long.MaxValue;
        var nowUtc = DateTime.UtcNow;
        DateTime endUtc, startUtc;
        if (!hasLo && !hasHi)
        {
            endUtc = nowUtc;
            // For example, with a 1-hour DefaultLookback and no bounds at 12:00 UTC, the window is
            // [11:00, 12:00].
            startUtc = endUtc - opts.DefaultLookback;
        }
        else if (hasLo && hasHi)
        {
            startUtc = new DateTime(lo, DateTimeKind.Utc);
            endUtc = new DateTime(hi, DateTimeKind.Utc);
        }
        else if (hasLo)
        {
            startUtc = new DateTime(lo, DateTimeKind.Utc);
            endUtc = nowUtc;
        }
        else
        {
            endUtc = new DateTime(hi, DateTimeKind.Utc);
            // For example, with only an upper bound of 08:00 and a 1-hour lookback, the window is
            // [07:00, 08:00].
            startUtc = endUtc - opts.DefaultLookback;
        }

        // Residual = the request's pushdown with the Timestamp comparisons stripped; everything else passes through.
        var residual = TimestampBounds.StripTimestampComparisons(request.Pushdown);

        // Contradictory bounds (lower > upper) -> empty rowset, residual carried over. No points to fetch.
        if (startUtc > endUtc)
            return new ConnectorRangeResponse(
                new CompoundRowSet(0, Array.Empty<Column>()),
                residual);

        try
        {
            // This blocks synchronously on the async client because GetRange is a synchronous
            // interface method. Cancellation follows only the plugin Lifetime, not the request.
            var tvqs = client.GetRawDataAsync(tag, startUtc, endUtc, _context.Lifetime).GetAwaiter().GetResult();
            return new ConnectorRangeResponse(CanaryRowset.BuildTvqRowset(tvqs), residual);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canary GetRawDataAsync/BuildTvqRowset failed for tag '{Tag}' window [{Start:O}, {End:O}]; returning empty + Timestamp-stripped residual.",
                tag, startUtc, endUtc);
            return new ConnectorRangeResponse(
                new CompoundRowSet(0, Array.Empty<Column>()),
                residual);
        }
    }

    private ConnectorRangeResponse GetCatalogRange(ICanaryClient client, CatalogResolution resolution,
                                                  ConnectorRangeRequest request)
    {
        // Limit = 0 ("zero rows fetched") returns the empty schema without paying for the BrowseTags round-trip;
        // downstream operators read this as "probing the request shape".
        if (request.Pushdown.Limit is int limit && limit == 0)
            return new ConnectorRangeResponse(
                CanaryRowset.EmptySchema(),
                PushdownResidual.From(request.Pushdown));

        IReadOnlyList<CanaryTag> tags;
        try
        {
            tags = client.BrowseTagsAsync(resolution.NodePath, resolution.IncludeSubNodes, _context.Lifetime)
                         .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "Canary BrowseTagsAsync failed for instance '{Id}' topic '{Topic}' nodePath '{NodePath}'; returning empty rowset + full residual.",
                Id, resolution.TopicName, resolution.NodePath);
            return new ConnectorRangeResponse(
                CanaryRowset.EmptySchema(),
                PushdownResidual.From(request.Pushdown));
        }

        if (tags.Count == 0)
        {
            _log.LogDebug("Canary instance '{Id}' catalog '{Path}' returned zero tags (nodePath='{NodePath}').",
                Id, Id + "/" + resolution.TopicName, resolution.NodePath);
        }

        return new ConnectorRangeResponse(
            CanaryRowset.BuildCatalogRowset(tags),
            PushdownResidual.From(request.Pushdown));
    }

    /// <summary>Empty rowset + the request's full pushdown residual carried over (nothing pushed down).</summary>
    private static ConnectorRangeResponse EmptyResidualResponse(ConnectorRangeRequest request) =>
        new(new CompoundRowSet(0, Array.Empty<Column>()),
            PushdownResidual.From(request.Pushdown));

    // ----- Live subscriptions (M7) ------------------------------------------------------------

    /// <summary>M7: host shipped the sink it expects to receive push emits on. Stored for the lifetime of the session.</summary>
    public void AttachSink(ISubscriptionSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_stateLock) _sink = sink;
    }

    /// <summary>Returns the currently-attached sink under <see cref="_stateLock"/>; null when no session is active.</summary>
    private ISubscriptionSink? SinkSnapshot()
    {
        lock (_stateLock) return _sink;
    }

    /// <summary>
    /// Admit each request: no sink attached -> <see cref="SubscriptionStatus.Faulted"/>; per-tag template -> Active + register +
    /// reserve a single Canary stream + schedule a per-tag snapshot push. Catalog / node paths and anything unmatched
    /// -> NotSupported with a reason. Idempotent re-attach: a duplicate id replies Active without disturbing the existing stream.
    /// M10: per-tag fan-out — N subscribers for one tag share one live stream.
    /// </summary>
    public IReadOnlyList<SubscriptionAck> Subscribe(IReadOnlyList<SubscriptionRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);

        // Snapshot the volatile config + client + sink + catalog under the state lock; releasing the lock before
        // doing any per-request work keeps the code under _subLock the only critical section.
        ISubscriptionSink? sink;
        ICanaryClient client;
        CanaryOptions opts;
        CanaryCatalogResult catalog;
        lock (_stateLock)
        {
            opts = _opts;
            client = _client;
            catalog = _catalog;
            sink = _sink;
        }

        var acks = new SubscriptionAck[requests.Count];
        // Admitted (sub, tag) pairs; the snapshot worker runs after every request's bookkeeping is in place and never
        // holds the lock across an await.
        var toSnapshot = new List<(Guid SubscriptionId, string Tag)>(requests.Count);

        for (int i = 0; i < requests.Count; i++)
        {
            var req = requests[i];

            if (sink is null)
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Faulted, PushdownResidual.Empty,
                    "Canary datasource: subscription sink has not been attached to this plugin instance.");
                continue;
            }

            // Catalog / node paths: snapshot-only (NotSupported + reason).
            if (catalog.Resolutions.ContainsKey(req.BindingPath))
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty,
                    "Canary datasource: catalog/topic paths do not support live subscriptions.");
                continue;
            }
            if (!TryMatchTag(catalog, req.BindingPath, out var tag))
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty,
                    "Canary datasource: only per-tag template paths ({Id}/{NodePath}/{Tag}) support live subscriptions.");
                continue;
            }

            // Per-tag path: claim subscription bookkeeping under the lock; the snapshot worker emits SnapshotComplete as
            // its terminal status frame and then starts the tag's live stream.
            lock (_subLock)
            {
                if (_disposed)
                {
                    acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Faulted, PushdownResidual.Empty,
                        "Canary datasource: instance is disposing.");
                    continue;
                }

                // A duplicate id is acked Active without heartbeat re-registration or a new snapshot.
                // A duplicate of the same id inside one batch also lands here and is not
                // snapshotted twice.
                if (_subToTag.ContainsKey(req.SubscriptionId))
                {
                    // Idempotent re-subscribe: same id already attached, leave its stream untouched.
                    acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Active, PushdownResidual.Empty, null,
                        AllowedLatency: opts.AllowedLatency);
                    continue;
                }

                _subToTag[req.SubscriptionId] = tag;
                bool firstForTag;
                if (_tagToSubs.TryGetValue(tag, out var existing))
                {
                    _tagToSubs[tag] = existing.Add(req.SubscriptionId);
                    firstForTag = false;
                }
                else
                {
                    _tagToSubs[tag] = ImmutableHashSet.Create(req.SubscriptionId);
                    firstForTag = true;
                }

                // Only the first subscriber reserves the stream. Later subscribers to the same tag
                // share it and rely on PushSnapshotsAsync finding the reservation.
                if (firstForTag)
                    ReserveTagStreamLocked(tag, client);

                // The heartbeat is registered inside the same lock as the bookkeeping, so
                // Unsubscribe can never run before Register for this id.
                _heartbeat.Register(req.SubscriptionId, opts.HeartbeatInterval, opts.AllowedLatency);
            }

            acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Active, PushdownResidual.Empty, null,
                AllowedLatency: opts.AllowedLatency);
            toSnapshot.Add((req.SubscriptionId, tag));
        }

        // Fire the per-tag work AFTER every request's bookkeeping is in place so a busy subscriber doesn't see a
        // tag mid-registration. The Canary stream opens at the END of each tag's snapshot.
        if (toSnapshot.Count > 0)
            StartTrackedTask(() => PushSnapshotsAsync(sink!, client, opts, toSnapshot));

        return acks;
    }

    /// <summary>
    /// Remove the bookkeeping for each subscription id. A sub-id not currently subscribed is silently skipped — idempotent.
    /// M10: the per-tag stream is torn down (cancelled and disposed on a background task) only when the LAST subscriber
    /// for the tag departs; while other subscribers remain the stream keeps running unchanged.
    /// </summary>
    public void Unsubscribe(IReadOnlyList<Guid> subscriptionIds)
    {
        ArgumentNullException.ThrowIfNull(subscriptionIds);
        if (subscriptionIds.Count == 0) return;

        // Sweep-then-drain each last-subscriber stream OFF the caller's thread (never block the caller on a Canary
        // gRPC teardown).
        var swept = new List<TagStream>();
        lock (_subLock)
        {
            foreach (var subId in subscriptionIds)
            {
                // Removal from _subToTag comes first, which makes any in-flight StillEmittable
                // check for this sub fail from this point on.
                if (!_subToTag.TryRemove(subId, out var tag)) continue; // unknown id, skip
                _heartbeat.Unregister(subId);
                if (!_tagToSubs.TryGetValue(tag, out var subs)) continue;
                var remaining = subs.Remove(subId);
                if (remaining.IsEmpty)
                {
                    _tagToSubs.TryRemove(tag, out _);
                    _tagDataType.TryRemove(tag, out _);
                    // The stream is torn down only when the last subscriber leaves. It is detached
                    // here under the lock so a concurrent StartTagStreamReadLoop no longer finds
                    // it.
                    if (_tagStreams.Remove(tag, out var stream))
                        swept.Add(stream);
                }
                else
                    _tagToSubs[tag] = remaining;
            }

            // The drain is started while _subLock is still held, so a concurrent DisposeAsync
            // either sees this drain task in _backgroundTasks or prevents it from starting at all.
            DrainTagStreamsDetachedLocked(swept);
        }
    }

    /// <summary>
    /// Called under _subLock <b>after the bookkeeping commits</b> and before <see cref="StartTrackedTask"/> — reserve a
    /// placeholder slot for <paramref name="tag"/>. The placeholder's <see cref="TagStream.Task"/> is a completed task
    /// (so a concurrent disconnect-drain is a clean no-op); the long-running per-tag read loop is started by the
    /// snapshot worker via <see cref="StartTagStreamReadLoop"/>.
    /// </summary>
    private void ReserveTagStreamLocked(string tag, ICanaryClient client)
    {
        // The token is linked to the host Lifetime, so host shutdown also ends the read loop
        // without a per-tag cancel.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_context.Lifetime);
        // The reservation stores the client snapshot from this Subscribe call. A later reconfigure
        // sweeps this entry, so a loop never outlives the client it was built with.
        _tagStreams[tag] = new TagStream { Cts = cts, Client = client };
    }

    /// <summary>
    /// The per-tag read loop: <c>await client.SubscribeLiveAsync(tag, onTvq:..., onStreamCompletedWithNoTvq:...)</c>
    /// until the reserved <see cref="TagStream"/>'s CTS trips or the runtime's Lifetime fires. Faults route through the
    /// owning stream's per-tag <see cref="OnStreamCompleted"/>, which fans the fault to every attached subscriber.
    /// </summary>
    private void StartTagStreamReadLoop(string tag)
    {
        TagStream myEntry;
        lock (_subLock)
        {
            if (_disposed) return;
            if (!_tagStreams.TryGetValue(tag, out var e)) return;
            var streamCts = e.Cts;
            var streamClient = e.Client;
            // A concurrent disconnect may have cancelled the CTS already, in which case no read loop is started
            // (the placeholder will be drained off-thread).
            var streamToken = streamCts.Token;
            if (streamToken.IsCancellationRequested) return;
            // Only the placeholder set by ReserveTagStreamLocked carries Task.CompletedTask, so
            // reference equality with it tells a reserved slot from a running loop. A second
            // PushSnapshotsAsync for the same tag returns here and never opens a second Canary
            // stream.
            if (e.Task != Task.CompletedTask) return; // read loop already started
            myEntry = e;
            // Task.Run is called under _subLock but only schedules the loop, so the lock is never
            // held across the SubscribeLiveAsync await. The task is assigned to e.Task before the
            // lock is released, which means a drain that takes the lock next awaits the real loop
            // and not the placeholder.
            var task = Task.Run(async () =>
            {
                try
                {
                    await streamClient.SubscribeLiveAsync(
                        tag,
                        onTvq: tvq => FanOutUpdate(tag, tvq),
                        onReconnected: () => ReSnapshotTagDetached(streamClient, tag),
                        cancellationToken: streamToken).ConfigureAwait(false);
                    // A clean end or a cancellation passes a null fault, so OnStreamCompleted
                    // returns at once. Only the path that swept the entry (disconnect, reconfigure
                    // or dispose) closes it.
                    OnStreamCompleted(tag, myEntry, fault: null);
                }
                catch (OperationCanceledException)
                {
                    OnStreamCompleted(tag, myEntry, fault: null);
                }
                catch (Exception ex)
                {
                    OnStreamCompleted(tag, myEntry, fault: ex);
                }
            });
            // Replace the placeholder's completed task with the real read loop.
            e.Task = task;
        }
    }

    /// <summary>
    /// Called once per Update callback from the gRPC read thread — push the row to the host via <see cref="ISubscriptionSink.OnRows"/>.
    /// M10: enumerate the attached subscribers for <paramref name="tag"/>; per-subscriber <see cref="ISubscriptionSink.OnRows"/>
    /// failure is caught + logged so a wedged sink can't take down the live feed for the other subscribers.
    /// </summary>
    private void FanOutUpdate(string tag, CanaryTvq tvq)
    {
        var sink = SinkSnapshot();
        if (sink is null) return; // raced with Detach

        // This is a lock-free read of the immutable set. A sub removed concurrently may still get
        // this one row, and the sink is expected to tolerate that.
        if (!_tagToSubs.TryGetValue(tag, out var subs) || subs.IsEmpty) return; // raced with last-unsubscribe sweep

        // Attach the DataType cached for this tag from its snapshot point, when there is one.
        _tagDataType.TryGetValue(tag, out var tagDt);
        var tvqForRow = tagDt is not null ? tvq with { DataType = tagDt } : tvq;

        CompoundRowSet rowset;
        try
        {
            rowset = CanaryRowset.BuildSingleTvqRowset(tvqForRow);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canary BuildSingleTvqRowset threw on Update for tag '{Tag}'; dropping the row.", tag);
            return;
        }

        // Stamp each event with the point's own timestamp.
        long eventTicks = tvq.TimestampUtc.Ticks;

        foreach (var subId in subs)
        {
            try
            {
                sink.OnRows(subId, rowset, EmitKind.Update, eventTicks);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Canary sink.OnRows threw on Update push for {SubscriptionId} (tag '{Tag}').", subId, tag);
            }
            // Strictly-monotonic watermark per emit.
            _heartbeat.NotifyValueEmit(subId);
        }
    }

    /// <summary>
    /// Per-tag termination hook called when each read loop ends: if the stream ended on a transport error, sweeps the dead
    /// <see cref="TagStream"/> and fans an OnStatus(Faulted) to every still-attached subscriber. A normal completion
    /// (cancelled on disconnect, or closed by Canary) is a no-op — the disconnect path owns its own cleanup via
    /// <see cref="DrainTagStreamsDetachedLocked"/>.
    /// </summary>
    private void OnStreamCompleted(string tag, TagStream myEntry, Exception? fault)
    {
        if (fault is null) return; // happy-path completion; disconnect/dispose sweeps own their own teardown.
        ImmutableHashSet<Guid> stranded;
        ISubscriptionSink? sink;
        string utf;
        lock (_subLock)
        {
            // Only sweep if our entry is still the live entry (a transport drop + fast re-attach could have replaced it).
            if (!_tagStreams.TryGetValue(tag, out var current) || !ReferenceEquals(current, myEntry))
            {
                stranded = ImmutableHashSet<Guid>.Empty;
            }
            else
            {
                // This removes the entry without cancelling it because the loop has already
                // exited. The CTS is disposed once, below, outside the lock.
                _tagStreams.Remove(tag);
                if (!_tagToSubs.TryGetValue(tag, out var subs) || subs.IsEmpty)
                {
                    _tagDataType.TryRemove(tag, out _);
                    stranded = ImmutableHashSet<Guid>.Empty;
                }
                else
                {
                    stranded = subs;
                    foreach (var subId in stranded)
                    {
                        // Faulted subscribers are unregistered here, so a later Unsubscribe for
                        // them finds nothing and skips. A subscriber that wants data again has to
                        // Subscribe afresh.
                        _subToTag.TryRemove(subId, out _);
                        _heartbeat.Unregister(subId);
                    }
                    _tagToSubs.TryRemove(tag, out _);
                    _tagDataType.TryRemove(tag, out _);
                }
            }
        }
        // Dispose the entry's CTS off-lock (the read loop has already exited).
        try { myEntry.Cts.Dispose(); } catch { }

        if (stranded.IsEmpty) return;

        sink = SinkSnapshot();
        if (sink is null) return; // no host attached; the bookkeeping sweep still ran.

        // The built message and the sink calls run after _subLock is released, so a sink that
        // calls back into Subscribe or Unsubscribe cannot deadlock on it.
        utf = "Canary live stream for tag '" + tag + "' faulted: " + fault.Message;
        _log.LogWarning(fault, "Canary live stream for tag '{Tag}' on instance '{Id}' faulted; faulting {Count} subscription(s).",
            tag, Id, stranded.Count);
        foreach (var subId in stranded)
        {
            try
            {
                sink.OnStatus(subId, SubscriptionStatus.Faulted, utf);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Canary sink.OnStatus threw faulting {SubscriptionId} (tag '{Tag}').", subId, tag);
            }
        }
    }

    /// <summary>
    /// Per-(sub, tag) snapshot pushes, one after another; after each, the tag's single live stream is started (a no-op
    /// when it is already running), so the stream only opens once that tag's snapshot is on the wire.
    /// </summary>
    private async Task PushSnapshotsAsync(
        ISubscriptionSink sink,
        ICanaryClient client,
        CanaryOptions opts,
        List<(Guid SubscriptionId, string Tag)> toSnapshot)
    {
        foreach (var (subId, tag) in toSnapshot)
        {
            // Skip the snapshot when the sub was unsubscribed before its turn came.
            if (_subToTag.ContainsKey(subId))
                await PushOneSnapshotAsync(sink, client, opts, subId, tag).ConfigureAwait(false);

            // Open exactly ONE Canary live stream per tag, regardless of how many subscribers attached. Idempotent under
            // the _tagStreams check.
            StartTagStreamReadLoop(tag);
        }
    }

    /// <summary>
    /// Fetch the snapshot row for one (sub, tag) pair, emit it via <see cref="ISubscriptionSink.OnRows"/> (when present),
    /// then emit the <see cref="SubscriptionStatus.SnapshotComplete"/> terminal <see cref="ISubscriptionSink.OnStatus"/>.
    /// Idempotent against mid-flight unsubscribe/dispose via the fence check before each emit.
    /// </summary>
    private async Task PushOneSnapshotAsync(
        ISubscriptionSink sink,
        ICanaryClient client,
        CanaryOptions opts,
        Guid subId,
        string tag)
    {
        var nowUtc = DateTime.UtcNow;
        var startUtc = nowUtc - opts.DefaultLookback;

        IReadOnlyList<CanaryTvq> tvqs = Array.Empty<CanaryTvq>();
        bool snapshotFailed = false;
        try
        {
            tvqs = await client.GetRawDataAsync(tag, startUtc, nowUtc, _context.Lifetime).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canary snapshot GetRawDataAsync failed for tag '{Tag}'; emitting SnapshotComplete with no rows.", tag);
            snapshotFailed = true;
        }

        if (!snapshotFailed && tvqs.Count > 0)
        {
            // Only ever build a snapshot payload when there's a row, NEVER emit a 0-row payload.
            var latest = tvqs[^1];

            // Cache the tag's DataType so the matching Update rows carry it too.
            if (!string.IsNullOrEmpty(latest.DataType))
                _tagDataType[tag] = latest.DataType;

            CompoundRowSet? snapshotRows = null;
            try
            {
                snapshotRows = CanaryRowset.BuildSingleTvqRowset(latest);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Canary BuildSingleTvqRowset threw on snapshot for tag '{Tag}'; emitting SnapshotComplete with no rows.", tag);
            }

            // The check runs after the await, so a sub that was unsubscribed or disposed while
            // GetRawDataAsync ran receives no row.
            if (snapshotRows is not null && StillEmittable(subId, tag))
            {
                // Event timestamp is the point's own time, so it stays monotonic with the Update pushes that follow.
                long eventTicks = latest.TimestampUtc.Ticks;
                try
                {
                    sink.OnRows(subId, snapshotRows, EmitKind.Snapshot, eventTicks);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Canary sink.OnRows threw on snapshot push for {SubscriptionId} (tag '{Tag}').", subId, tag);
                }
                // The snapshot point counts as an emit for the heartbeat scheduler.
                _heartbeat.NotifyValueEmit(subId);
            }
        }

        // Terminal SnapshotComplete status frame: emit as long as the sub is still live.
        if (StillEmittable(subId, tag))
            EmitSnapshotComplete(sink, subId);
    }

    /// <summary>Called under NO lock by the snapshot worker — true while <paramref name="subId"/> still maps to <paramref name="tag"/>.</summary>
    private bool StillEmittable(Guid subId, string tag)
    {
        // The ordinal tag comparison also rejects a sub id that was unsubscribed and then
        // re-subscribed to a different tag while this push was in flight.
        return !_disposed && _subToTag.TryGetValue(subId, out var t) && string.Equals(t, tag, StringComparison.Ordinal);
    }

    /// <summary>
    /// Canary reported the live stream completed with no TVQ (<c>StreamCompletedWithNoTVQ</c>). Fans a fresh per-tag
    /// snapshot to every still-attached subscriber for the tag on a tracked background task.
    /// </summary>
    private void ReSnapshotTagDetached(ICanaryClient client, string tag)
    {
        StartTrackedTask(async () =>
        {
            try { await ReSnapshotTagBodyAsync(client, tag).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "Canary re-snapshot after reconnect for tag '{Tag}' on instance '{Id}' failed.", tag, Id); }
        });
    }

    /// <summary>
    /// Track a background task on <see cref="_backgroundTasks"/>; disposal awaits the set so a fire-and-forget closure
    /// never crosses <see cref="DisposeAsync"/>. No-op after the instance has begun disposing.
    /// </summary>
    private void StartTrackedTask(Func<Task> body)
    {
        lock (_subLock) StartTrackedTaskLocked(body);
    }

    /// <summary>Caller already holds <see cref="_subLock"/>.</summary>
    private void StartTrackedTaskLocked(Func<Task> body)
    {
        // Once _disposed is set, no new task enters _backgroundTasks, so the list DisposeAsync
        // copied is complete. Work requested later is dropped silently.
        if (_disposed) return;
        // t is read by the finally block, which removes the task from the set. It is assigned
        // before the lock is released, and the finally has to take the same lock, so Remove always
        // sees the assigned task and never the null.
        Task t = null!;
        t = Task.Run(async () =>
        {
            try { await body().ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "Canary tracked background task on instance '{Id}' faulted (already handled).", Id); }
            finally { lock (_subLock) _backgroundTasks.Remove(t); }
        });
        _backgroundTasks.Add(t);
    }

    /// <summary>The per-tag snapshot emission loop, bound to the tag (not a single subscription). Idempotent against
    /// mid-flight unsubscribes: every emit is guarded by <see cref="StillEmittable"/>.</summary>
    private async Task ReSnapshotTagBodyAsync(ICanaryClient client, string tag)
    {
        var sink = SinkSnapshot();
        if (sink is null) return;
        ImmutableHashSet<Guid> subs;
        CanaryOptions opts;
        // Read _tagToSubs under the lock, then fan-out without it (per-sub snapshot pushes still emit OnRows + OnStatus,
        // guarded by StillEmittable against concurrent unsubscribe).
        lock (_stateLock) { opts = _opts; }
        lock (_subLock)
        {
            if (_disposed) return;
            if (!_tagToSubs.TryGetValue(tag, out subs) || subs.IsEmpty) return;
        }
        // subs is an immutable snapshot, so iterating it outside the lock is safe against
        // concurrent Add or Remove. Each member is re-checked before the push.
        foreach (var subId in subs)
        {
            if (_disposed) return;
            // Each sub gets its own snapshot + SnapshotComplete; a late unsubscribe is caught by the tag-string comparison.
            if (_subToTag.TryGetValue(subId, out var t) && string.Equals(t, tag, StringComparison.Ordinal))
                await PushOneSnapshotAsync(sink, client, opts, subId, tag).ConfigureAwait(false);
        }
    }

    /// <summary>Emits the terminal SnapshotComplete status frame for <paramref name="subId"/>.</summary>
    private void EmitSnapshotComplete(ISubscriptionSink sink, Guid subId)
    {
        try { sink.OnStatus(subId, SubscriptionStatus.SnapshotComplete, reason: null); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canary sink.OnStatus threw on SnapshotComplete for {SubscriptionId}.", subId);
        }
    }

    private async Task CloseTagStreamAsync(TagStream stream)
    {
        // Cancel comes before the await so the read loop's SubscribeLiveAsync observes the token
        // and returns. Awaiting first would wait on a stream that never ends.
        try { stream.Cts.Cancel(); } catch { }
        // For a placeholder that never started a loop, Task is the completed task and this await
        // returns immediately.
        try { await stream.Task.ConfigureAwait(false); }
        catch (Exception ex)
        {
            // Never let a read-loop exception escape teardown.
            _log.LogDebug(ex, "Canary tag-stream task completed with an exception during close (already handled).");
        }
        try { stream.Cts.Dispose(); } catch { }
    }

    private static bool TryMatchTag(CanaryCatalogResult catalog, string bindingPath, out string tag)
    {
        foreach (var template in catalog.Templates)
        {
            if (template.TryMatch(bindingPath, out tag!))
                return true;
        }

        tag = string.Empty;
        return false;
    }

    // ----- Connections-page Test (M1 wires the body, M2 surfaces it through Selravo.Atlas) -----

    public async Task<PluginTestResult> TestAsync(CancellationToken cancellationToken)
    {
        // Snapshot the volatile state once; the next TestAsync call (after reload) sees the new options.
        ICanaryClient client;
        CanaryOptions opts;
        lock (_stateLock)
        {
            opts = _opts;
            client = _client;
        }

        var sw = Stopwatch.StartNew();
        try
        {
            var version = await client.GetVersionAsync(cancellationToken).ConfigureAwait(false);
            sw.Stop();

            return PluginTestResult.Passed(
                $"Canary reachable at {opts.Host}:{opts.Port} (Views {version}).",
                sw.Elapsed,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["host"] = opts.Host,
                    ["port"] = opts.Port.ToString(),
                    ["useTls"] = opts.UseTls.ToString(),
                    ["version"] = version,
                    ["auth"] = opts.Auth.Enabled ? "token" : "anonymous",
                });
        }
        catch (OperationCanceledException)
        {
            throw; // let the host's cancel path handle it
        }
        catch (Exception ex)
        {
            sw.Stop();
            return PluginTestResult.Failed(
                $"Canary probe failed: {ex.Message}",
                sw.Elapsed,
                new[] { new PluginTestError("Connectivity", ex.GetType().Name + ": " + ex.Message) },
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["host"] = opts.Host,
                    ["port"] = opts.Port.ToString(),
                    ["useTls"] = opts.UseTls.ToString(),
                });
        }
    }

    public async Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
        // Transport-only signal: did the configured Host:Port reach a Canary server? Snapshot the client out from under
        // _stateLock first so a config reload mid-probe cleanly tests the new endpoint.
        ICanaryClient client;
        lock (_stateLock)
        {
            client = _client;
        }
        // A connection the plugin refused at construction is refused before probing, and the reason is the plugin's own.
        if (client is RefusedCanaryClient refused) return PluginConnectionResult.Refused(refused.Reason);
        try
        {
            await client.GetVersionAsync(cancellationToken).ConfigureAwait(false);
            return PluginConnectionResult.Connected;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // surface client cancellation as a caller-side cancellation
        }
        catch (Exception ex)
        {
            return ClassifyConnectionFailure(ex);
        }
    }

    /// <summary>
    /// Maps a probe failure to Refused (permission / authentication / TLS / licence rejections anywhere in the exception
    /// chain) or Unreachable (everything else).
    /// </summary>
    internal static PluginConnectionResult ClassifyConnectionFailure(Exception ex)
    {
        var reason = PluginFailure.Describe(ex);
        // The inner exceptions are walked because gRPC often wraps the auth or TLS cause. The
        // first match returns Refused before the outer TLS and licence checks run.
        foreach (var inner in ExceptionChain.Walk(ex))
        {
            if (inner is RpcException { StatusCode: StatusCode.PermissionDenied or StatusCode.Unauthenticated })
                return PluginConnectionResult.Refused(reason);
            if (inner is RpcException rpc && rpc.Status.DebugException is { } debug && TlsRejection.IsIn(debug))
                return PluginConnectionResult.Refused(reason);
        }

        if (TlsRejection.IsIn(ex))
            return PluginConnectionResult.Refused(reason);

        // The licence rejection is recognised only by text in the described reason,
        // case-insensitively, in either spelling.
        if (reason.Contains("NoLicense", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("NO_LICENSE", StringComparison.OrdinalIgnoreCase))
            return PluginConnectionResult.Refused(reason);

        return PluginConnectionResult.Unreachable(reason);
    }

    // ----- On-demand preview (M9) ---------------------------------------------------------------

    /// <summary>
    /// Last-50-point per-tag preview against the advertised binding path (Connections-page on-demand). Catalog/topic paths
    /// browse the tag list under their node; tag paths probe the live historian over the default lookback. Failures come
    /// back as a non-success <see cref="ConnectorPreviewResult"/> whose <c>Message</c> wraps the upstream detail.
    /// </summary>
    public async Task<ConnectorPreviewResult> PreviewAsync(string bindingPath, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        CanaryOptions opts;
        ICanaryClient client;
        CanaryCatalogResult catalog;
        lock (_stateLock)
        {
            opts = _opts;
            client = _client;
            catalog = _catalog;
        }

        try
        {
            // Catalog / topic path -> browse the tags under the resolved node.
            if (catalog.Resolutions.TryGetValue(bindingPath, out var resolution))
                return await PreviewCatalogAsync(client, resolution, sw, cancellationToken).ConfigureAwait(false);

            // Per-tag path -> last PreviewRowCap points over the default lookback window.
            if (TryMatchTag(catalog, bindingPath, out var tag))
                return await PreviewTagAsync(client, opts, tag!, sw, cancellationToken).ConfigureAwait(false);

            // Unknown path: don't crash; surface a clean message.
            sw.Stop();
            return new ConnectorPreviewResult(false,
                "Binding path '" + bindingPath + "' is not advertised by this connector.",
                Array.Empty<string>(),
                Array.Empty<IReadOnlyDictionary<string, object?>>(),
                sw.Elapsed);
        }
        catch (OperationCanceledException)
        {
            throw; // host's cancel path handles it
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canary PreviewAsync failed for '{Path}'.", bindingPath);
            sw.Stop();
            return new ConnectorPreviewResult(false,
                "Preview failed: " + ex.Message,
                Array.Empty<string>(),
                Array.Empty<IReadOnlyDictionary<string, object?>>(),
                sw.Elapsed);
        }
    }

    private async Task<ConnectorPreviewResult> PreviewCatalogAsync(
        ICanaryClient client,
        CatalogResolution resolution,
        Stopwatch sw,
        CancellationToken cancellationToken)
    {
        var tags = await client.BrowseTagsAsync(resolution.NodePath, resolution.IncludeSubNodes, cancellationToken)
                               .ConfigureAwait(false);
        // The catalog preview keeps the first PreviewRowCap tags in browse order. For example, 120
        // tags gives 50 rows and a message saying "(capped from 120)".
        var cappedTags = tags.Count <= PreviewRowCap ? tags : tags.Take(PreviewRowCap).ToList();
        var (columns, rows) = ToDictionaries(CanaryRowset.BuildCatalogRowset(cappedTags));
        sw.Stop();
        return new ConnectorPreviewResult(true,
            $"Returned {rows.Count} tag(s) under '{resolution.NodePath}'"
                + (tags.Count > PreviewRowCap ? $" (capped from {tags.Count})." : "."),
            columns,
            rows,
            sw.Elapsed);
    }

    private async Task<ConnectorPreviewResult> PreviewTagAsync(
        ICanaryClient client,
        CanaryOptions opts,
        string tag,
        Stopwatch sw,
        CancellationToken cancellationToken)
    {
        var nowUtc = DateTime.UtcNow;
        var startUtc = nowUtc - opts.DefaultLookback;

        var tvqs = await client.GetRawDataAsync(tag, startUtc, nowUtc, cancellationToken).ConfigureAwait(false);
        // The tag preview keeps the last PreviewRowCap points. For example, 80 points gives
        // Skip(30) and returns points 30 through 79.
        var capped = tvqs.Count <= PreviewRowCap
            ? tvqs
            : tvqs.Skip(tvqs.Count - PreviewRowCap).ToList(); // most-recent-N
        var (columns, rows) = ToDictionaries(CanaryRowset.BuildTvqRowset(capped));
        sw.Stop();
        return new ConnectorPreviewResult(true,
            $"Returned {rows.Count} point(s) for '{tag}' over the last {opts.DefaultLookback}"
                + (tvqs.Count > PreviewRowCap ? $" (capped from {tvqs.Count})." : "."),
            columns,
            rows,
            sw.Elapsed);
    }

    /// <summary>Rowset → portable <see cref="ConnectorPreviewResult"/> payload (column-order + name-keyed rows).</summary>
    private static (IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows) ToDictionaries(CompoundRowSet rowset)
    {
        var columns = rowset.Columns.Select(c => ColumnName(c)).ToList();
        var rows = new List<IReadOnlyDictionary<string, object?>>(rowset.RowCount);
        for (int i = 0; i < rowset.RowCount; i++)
        {
            var row = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var c in rowset.Columns)
                row[ColumnName(c)] = CellValue(c, i);
            rows.Add(row);
        }
        return (columns, rows);
    }

    private static string ColumnName(Column c) => c switch
    {
        DoubleColumn d => d.Name,
        LongColumn l => l.Name,
        StringColumn s => s.Name,
        BoolColumn b => b.Name,
        DateTimeColumn dt => dt.Name,
        FloatColumn f => f.Name,
        IntColumn i => i.Name,
        _ => "value",
    };

    private static object? CellValue(Column c, int i) => c switch
    {
        DoubleColumn d => IsNull(d.Nulls, i) ? null : d.Values[i],
        LongColumn l => IsNull(l.Nulls, i) ? null : l.Values[i],
        StringColumn s => IsNull(s.Nulls, i) ? null : s.Values[i],
        BoolColumn b => IsNull(b.Nulls, i) ? null : b.Values[i],
        DateTimeColumn dt => IsNull(dt.Nulls, i) ? null : new DateTime(dt.Ticks[i], DateTimeKind.Utc).ToString("O"),
        FloatColumn f => IsNull(f.Nulls, i) ? null : f.Values[i],
        IntColumn ii => IsNull(ii.Nulls, i) ? null : ii.Values[i],
        _ => null,
    };

    /// <summary>
    /// A null Nulls array means the column has no null cells.
    /// </summary>
    private static bool IsNull(bool[]? nulls, int i) => nulls != null && nulls[i];

    // M3 hot-reload handler: rebind/reconnect on a material option change, then always re-discover the catalog. Disposed
    // guard short-circuits the late-fire-after-dispose window the runtime can hit during app shutdown.
    private void OnConfigChanged(Microsoft.Extensions.Configuration.IConfiguration section)
    {
        // This is an unlocked early exit. The authoritative check is repeated under _stateLock
        // before any state changes.
        if (_disposed) return;

        CanaryOptions updated;
        try
        {
            updated = PluginSettings.BindSettings<CanaryOptions>(section);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Canary '{Id}': failed to rebind options on config reload; keeping previous.", Id);
            return;
        }
        CanaryOptionsValidation.ClampInPlace(updated, _log, Id);

        ICanaryClient? disposablePrevious = null;
        bool advertisedChanged;

        lock (_stateLock)
        {
            if (_disposed) return;

            // Only endpoint, TLS, client name and auth changes rebuild the client. Other option
            // changes take effect on the next call's snapshot without faulting any subscription.
            bool material =
                !string.Equals(updated.Host, _opts.Host, StringComparison.OrdinalIgnoreCase) ||
                updated.Port != _opts.Port ||
                updated.UseTls != _opts.UseTls ||
                !string.Equals(updated.ClientName, _opts.ClientName, StringComparison.Ordinal) ||
                AuthChanged(updated.Auth, _opts.Auth);

            ICanaryClient? freshClient = null;
            if (material)
            {
                // Build the new client BEFORE we mutate _opts so a factory throw doesn't leave the plugin pointing at
                // the new Host with the old client.
                try
                {
                    freshClient = _clientFactory(updated, _context.LoggerFactory);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Canary '{Id}': failed to build a client for the reloaded connection settings (Host='{Host}', Port={Port}); ignoring this reload and keeping the previous connection.",
                        Id, updated.Host, updated.Port);
                    return;
                }
            }

            // Always rebuild the catalog; compare against the previous catalog to gate the advert event.
            var rebuilt = CanaryCatalog.Build(Id, updated, _log);
            // The event fires only on a real change. WireTemplates is compared as a set, so a
            // reorder alone does not re-advertise.
            advertisedChanged = !rebuilt.BindingPaths.SetEquals(_catalog.BindingPaths)
                                || !TemplateSetEquals(rebuilt.WireTemplates, _catalog.WireTemplates);

            _opts = updated;
            _catalog = rebuilt;
            if (material)
            {
                disposablePrevious = _client;
                _client = freshClient!;
            }
        }

        // On a reconnect, fault every currently-attached subscription BEFORE disposing the previous client.
        if (disposablePrevious is not null)
        {
            // Faulting runs before the old client is disposed, so each read loop is cancelled
            // through its own CTS rather than failing on a disposed channel and faulting its
            // subscribers a second time.
            FaultAllSubscriptionsForReconnect();
            try
            {
                // This blocks the config-change callback until the old client is disposed. It runs
                // outside _stateLock, so calls made meanwhile already use the new client.
                disposablePrevious.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Canary '{Id}': disposing previous client threw.", Id);
            }
            _log.LogInformation("Canary '{Id}' reconnected to {Host}:{Port}.", Id, updated.Host, updated.Port);
        }

        // Re-advertise only when the advertised binding paths / templates actually changed.
        if (advertisedChanged)
        {
            _log.LogInformation("Canary instance '{Id}' descriptors changed; re-advertising.", Id);
            DescriptorsChanged?.Invoke(this);
        }
    }

    /// <summary>Fault every live subscription as part of a material connection reconfigure.</summary>
    private void FaultAllSubscriptionsForReconnect()
    {
        List<TagStream> swept;
        List<Guid>? faulted;
        lock (_subLock)
        {
            if (_disposed) return;
            // With nothing attached there is no bookkeeping to sweep and no status to send.
            if (_subToTag.IsEmpty && _tagStreams.Count == 0) return;

            // The ids are copied before removal because the sink notification below needs them
            // once the maps are cleared.
            faulted = _subToTag.Keys.ToList();
            foreach (var subId in faulted)
            {
                _subToTag.TryRemove(subId, out _);
                _heartbeat.Unregister(subId);
            }
            _tagToSubs.Clear();
            _tagDataType.Clear();
            swept = _tagStreams.Values.ToList();
            _tagStreams.Clear();

            DrainTagStreamsDetachedLocked(swept);
        }

        // Status frames go out after _subLock is released.
        if (faulted!.Count > 0)
        {
            var sink = SinkSnapshot();
            if (sink is not null)
            {
                foreach (var subId in faulted)
                {
                    try { sink.OnStatus(subId, SubscriptionStatus.Faulted, "connection reconfigured"); }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Canary sink.OnStatus threw faulting {SubscriptionId} on connection change.", subId);
                    }
                }
            }
            _log.LogInformation("Canary instance '{Id}': connection reconfigured; faulted {Count} in-flight subscription(s).",
                Id, faulted.Count);
        }
    }

    /// <summary>Off-thread drain of read-loop tasks detached under _subLock (paired with <see cref="OnStreamCompleted"/>).</summary>
    private void DrainTagStreamsDetachedLocked(IReadOnlyList<TagStream> streams)
    {
        if (streams.Count == 0) return;
        StartTrackedTaskLocked(async () =>
        {
            foreach (var stream in streams)
                await CloseTagStreamAsync(stream).ConfigureAwait(false);
        });
    }

    /// <summary>Tag-template lists compare equal when they have the same count and the same members.</summary>
    private static bool TemplateSetEquals(List<string> a, List<string> b)
    {
        // The count check rejects lists that differ only by duplicates before the set comparison.
        // For example, [a, a] against [a] gives false.
        if (a.Count != b.Count) return false;
        var setA = new HashSet<string>(a, StringComparer.Ordinal);
        return setA.SetEquals(b);
    }

    private static bool AuthChanged(CanaryAuthOptions a, CanaryAuthOptions b)
    {
        // A missing auth section compares as the defaults.
        a ??= new();
        b ??= new();
        return a.Enabled != b.Enabled || !string.Equals(a.IdentityToken, b.IdentityToken, StringComparison.Ordinal);
    }

    // ----- IPluginInstance / IAsyncDisposable -------------------------------------------------

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // Config changes are unsubscribed first so a reload cannot swap the client mid-teardown.
        // OnConfigChanged's _disposed check covers any callback already in flight.
        try { _configSubscription.Dispose(); } catch { }

        List<Task> pending;
        ICanaryClient client;
        List<TagStream> streams;
        lock (_subLock)
        {
            // A second DisposeAsync returns here, which keeps teardown to one run. The config
            // subscription above may be disposed twice, and any throw from that is swallowed.
            if (_disposed) return;
            // The flag is set under _subLock, which stops new tracked tasks and stream starts from
            // this point. That makes the pending and streams lists final.
            _disposed = true;
            streams = _tagStreams.Values.ToList();
            _tagStreams.Clear();
            // Background tasks are awaited before the streams are closed. Snapshot tasks may still
            // start a read loop, but StartTagStreamReadLoop returns on _disposed, and drain tasks
            // close streams already detached from this list.
            pending = _backgroundTasks.ToList();

            // Drop bookkeeping so no further FanOutUpdate finds a subscriber on a disposing instance.
            _subToTag.Clear();
            _tagToSubs.Clear();
        }

        // Wait for any tracked background task (snapshot pushes + stream-drain on a late disconnect) to settle BEFORE
        // tearing the per-tag streams and the client channel.
        foreach (var t in pending)
        {
            try { await t.ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug(ex, "Canary tracked background task completed with an exception during disposal (already handled)."); }
        }

        foreach (var stream in streams)
            await CloseTagStreamAsync(stream).ConfigureAwait(false);

        try { await DisposeHeartbeatAsync().ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning(ex, "Canary '{Id}': heartbeat scheduler disposal threw.", Id); }

        // The client is disposed last, after every loop that could still use it has been awaited.
        lock (_stateLock) { client = _client; }
        try { await client.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning(ex, "Canary '{Id}': client disposal threw.", Id); }
    }

    /// <summary>Awaits whichever async / sync disposal form the <see cref="_heartbeat"/> instance exposes — the production
    /// <see cref="ConnectorHeartbeatScheduler"/> is async-disposable; test fakes may be either.</summary>
    private async Task DisposeHeartbeatAsync()
    {
        switch (_heartbeat)
        {
            case IAsyncDisposable ad: await ad.DisposeAsync().ConfigureAwait(false); break;
            case IDisposable d: d.Dispose(); break;
            default: break;
        }
    }

    // ----- helpers ----------------------------------------------------------------------------

    private static ICanaryClient DefaultClientFactory(CanaryOptions opts, ILoggerFactory? loggerFactory)
    {
        // Unconfigured connection (Host blank): return the Refused client rather than synthesising something that would
        // blow up on GetVersionAsync; the Connections-page Test/connection probe surfaces the reason.
        if (string.IsNullOrWhiteSpace(opts.Host))
            return new RefusedCanaryClient("Host is not configured: set the Canary server's host name or IP address.");

        try
        {
            return new CanaryClient(opts, loggerFactory);
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException or InvalidOperationException)
        {
            return new RefusedCanaryClient("The Canary address " + opts.Host + ":" + opts.Port + " is not valid: " + PluginFailure.Describe(ex));
        }
    }

    /// <summary>
    /// One per-tag live push context. M10: the read loop owns ALL pushes for the tag until the stream dies; on a
    /// transport error <see cref="OnStreamCompleted"/> sweeps the per-tag entry and fans <see cref="SubscriptionStatus.Faulted"/>
    /// to every attached subscriber, and when Canary reports the stream completed with no TVQ a fresh per-tag snapshot
    /// is pushed (<c>StreamCompletedWithNoTVQ</c>).
    /// </summary>
    private sealed class TagStream
    {
        /// <summary>
        /// The CTS is owned by whichever path removes the entry from _tagStreams: drain, dispose,
        /// or the loop's own fault sweep.
        /// </summary>
        public required CancellationTokenSource Cts { get; init; }
        public required ICanaryClient Client { get; init; }
        /// <summary>
        /// This starts as the completed task to mark a reserved slot with no loop.
        /// StartTagStreamReadLoop swaps it once, under _subLock.
        /// </summary>
        public Task Task { get; set; } = Task.CompletedTask;
    }
}
