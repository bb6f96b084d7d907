using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Core.Auth;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Client;
using Selravo.Historian.Shared;

namespace Selravo.Connect.Selravo.Historian;

/// <summary>
/// One Selravo.Historian datasource instance. Serves catalog and per-tag history reads,
/// pushes live values to subscriptions over the shared <see cref="HistorianLiveConnection"/>,
/// and reports connection health through <see cref="IConnectorPluginContext"/>.
/// </summary>
internal sealed class HistorianInstance :
    IConnectorPlugin, IConnectablePlugin, IDatasource, IHistorianLiveHost
{
    /// <summary>
    /// The Connect Sources page — what the structured connection failure directs the reader to.
    /// </summary>
    internal const string SourcesPage = "Sources";

    private readonly IConnectorPluginContext _context;
    private readonly ILogger<HistorianInstance> _log;
    private readonly IDisposable _configSubscription;
    private readonly Func<HistorianOptions, ILoggerFactory, IHistorianClient> _clientFactory;

    private readonly object _stateLock = new();

    private HistorianOptions _opts;
    private IHistorianClient _client;
    private HashSet<string> _bindingPaths;
    private List<string> _wireFormTemplates;
    private List<DatasetTemplate> _datasetTemplates;
    private Dictionary<string, CatalogResolution> _catalog;
    private bool _disposed;

    // Live-delivery subscription state.
    private readonly object _subLock = new();
    private readonly ConcurrentDictionary<Guid, TagKey> _subToTag = new();
    private readonly ConcurrentDictionary<TagKey, ImmutableHashSet<Guid>> _tagToSubs = new();
    private readonly ConcurrentDictionary<TagKey, string> _tagDataType = new();

    // The host's push sink — delivered by the SDK through AttachSink. Guarded by _stateLock.
    private ISubscriptionSink? _sink;

    // The shared live-data hub connection.
    private readonly HistorianLiveConnection _live;

    // Incremented each time the hub disconnects (OnDisconnected). Snapshots tag entries
    // with the connection they were taken on so a reconnect triggers a fresh catch-up:
    // entries from a prior connection are replayed even if the Guid was already seen.
    private int _hubConnection;

    // Wire SubscribeToTags tracking — tag keys for which we've sent SubscribeToTags.
    private readonly ConcurrentDictionary<TagKey, byte> _wireSubscribed = new();
    // Per-key serialization gate for SubscribeToTags/UnsubscribeFromTags: the two dicts are
    // otherwise updated independently, so a concurrent first-Subscribe + last-Unsubscribe (or a
    // reconnect mid-unsubscribe) could interleave and leave wire state out of sync with state —
    // double-subscribe (duplicate delivery) or never-subscribe. Holding the key's gate across
    // (check -> act -> update state) serializes them.
    private readonly ConcurrentDictionary<TagKey, SemaphoreSlim> _wireGates = new();

    // Per-subscription SnapshotComplete guard: Guid -> hub-connection-id. TryAdd on a fresh
    // connection succeeds -> emit. TryAdd fails but value is older -> TryUpdate + emit if
    // catchUp requested. TryAdd fails and already current -> no-op.
    private readonly ConcurrentDictionary<Guid, int> _snapshotted = new();

    public HistorianInstance(
        IConnectorPluginContext context,
        HistorianOptions initialOptions,
        ILogger<HistorianInstance> log)
        : this(context, initialOptions, log, (opts, loggerFactory) => DefaultClientFactory(opts, loggerFactory, context), null)
    {
    }

    // Testable constructor: supply a mock IHistorianClient so the dispatch path can
    // be exercised without a live Historian server.
    internal HistorianInstance(
        IConnectorPluginContext context,
        HistorianOptions initialOptions,
        ILogger<HistorianInstance> log,
        Func<HistorianOptions, ILoggerFactory, IHistorianClient> clientFactory,
        TimeProvider? time = null)
    {
        _context = context;
        _live = new HistorianLiveConnection(this, time ?? TimeProvider.System, log, SourceLabel(context), context.Lifetime);
        _log = log;
        _clientFactory = clientFactory;
        _opts = initialOptions;
        _client = _clientFactory(initialOptions, context.LoggerFactory);
        (_bindingPaths, _wireFormTemplates, _datasetTemplates, _catalog) = BuildCatalog(context.Id, initialOptions, log);
        LogStartupCatalog(context.Id, _catalog, log);

        _configSubscription = context.OnConfigChange(OnConfigChanged);
    }

    public string Id => _context.Id;

    public IDatasource Datasource => this;

    public event Action<IConnectorPlugin>? DescriptorsChanged;


    public IReadOnlyList<DatasourceDescriptor> Describe()
    {
        HashSet<string> bindingSnapshot;
        List<string> wireFormSnapshot;
        // The fields are replaced wholesale on reload and never mutated, so a reference taken
        // under the lock stays consistent after it is released.
        lock (_stateLock)
        {
            bindingSnapshot = _bindingPaths;
            wireFormSnapshot = _wireFormTemplates;
        }

        // With nothing configured, no descriptor is advertised at all.
        if (bindingSnapshot.Count == 0 && wireFormSnapshot.Count == 0)
        {
            return Array.Empty<DatasourceDescriptor>();
        }

        return new[]
        {
            new DatasourceDescriptor(
                DatasourceId: $"historian:{Id}",
                Parameters: Array.Empty<ParameterDescriptor>(),
                BindingPaths: bindingSnapshot.ToArray(),
                Templates: wireFormSnapshot.ToArray(),
                AllowedLatency: null,
                HeartbeatInterval: null,
                Alias: _context.Alias),
        };
    }

    public ConnectorRangeResponse GetRange(ConnectorRangeRequest request)
    {
        HistorianOptions opts;
        IHistorianClient client;
        Dictionary<string, CatalogResolution> cat;
        List<DatasetTemplate> dt;
        lock (_stateLock)
        {
            // All four fields are read in one lock, so one request never mixes options and catalog
            // from different reloads.
            opts = _opts;
            client = _client;
            cat = _catalog;
            dt = _datasetTemplates;
        }

        // Catalog path: Id/{Topic}. Query the topic's tag catalog and return it with the
        // full residual so the host applies the pushdown.
        if (cat.TryGetValue(request.BindingPath, out CatalogResolution resolution))
        {
            return GetCatalogRange(client, resolution, request);
        }

        // Template path: Id/{Dataset}/{Tag}.
        foreach (DatasetTemplate template in dt)
        {
            // The templates are sorted longest Dataset first, so the first match is the most
            // specific.
            if (template.TryMatch(request.BindingPath, out string? tagname))
            {
                return GetTagDataRange(opts, client, template.Dataset, tagname!, request);
            }
        }

        // No template matched — this shouldn't be reachable in practice because the
        // SDK only dispatches paths the descriptor advertised. Return an empty rowset
        // so the host still gets a well-formed response.
        return WholeRequestResidualEmpty(request);
    }

    // ----- Live delivery -----

    public void AttachSink(ISubscriptionSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_stateLock)
        {
            _sink = sink;
        }
    }

    public IReadOnlyList<SubscriptionAck> Subscribe(IReadOnlyList<SubscriptionRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);

        ISubscriptionSink? sink;
        HistorianOptions opts;
        List<DatasetTemplate> templates;
        Dictionary<string, CatalogResolution> cat;
        lock (_stateLock)
        {
            opts = _opts;
            _ = _client;
            templates = _datasetTemplates;
            cat = _catalog;
            sink = _sink;
        }

        var acks = new SubscriptionAck[requests.Count];
        var toOpen = new List<(SubscriptionRequest Request, TagKey Key, bool FirstSubscriber)>(requests.Count);
        for (var i = 0; i < requests.Count; i++)
        {
            var request = requests[i];

            // The sink is checked before any registration, so a rejected request leaves no
            // subscription state behind.
            if (sink is null)
            {
                // The host must attach a sink before subscribing; report rejected rather than
                // claim an accept we could never fulfil.
                acks[i] = new SubscriptionAck(
                    request.SubscriptionId,
                    SubscriptionStatus.NotSupported,
                    PushdownResidual.Empty,
                    Error: "Historian datasource: subscription sink has not been attached to this plugin instance.");
                continue;
            }
            // Catalog paths are checked before the template match, so a topic path is rejected
            // with its own reason.
            if (cat.ContainsKey(request.BindingPath))
            {
                // Catalog/topic paths are point-in-time; there is no tag key to subscribe,
                // so reject rather than pretend nothing changes.
                acks[i] = new SubscriptionAck(
                    request.SubscriptionId,
                    SubscriptionStatus.NotSupported,
                    PushdownResidual.Empty,
                    Error: "Historian datasource: catalog/topic paths do not support live subscriptions in v1.");
                continue;
            }
            if (!TryMatchTemplate(templates, request.BindingPath, out string dataset, out string tag))
            {
                acks[i] = new SubscriptionAck(
                    request.SubscriptionId,
                    SubscriptionStatus.NotSupported,
                    PushdownResidual.Empty,
                    Error: "Historian datasource: only per-tag template paths ({Id}/{Dataset}/{Tag}) support live subscriptions.");
                continue;
            }

            var key = new TagKey(dataset, tag);
            bool firstSubscriber;
            lock (_subLock)
            {
                // A repeated Subscribe with a known id is accepted again without registering it
                // twice or reopening anything.
                if (_subToTag.ContainsKey(request.SubscriptionId))
                {
                    // Idempotent: a re-subscribe by a known id is a no-op accept. Don't bump the
                    // registry count again.
                    acks[i] = new SubscriptionAck(request.SubscriptionId, SubscriptionStatus.Active, PushdownResidual.Empty, null);
                    continue;
                }
                // Both maps change under _subLock, so _subToTag and _tagToSubs always agree on
                // which Guids belong to a key.
                _subToTag[request.SubscriptionId] = key;
                if (_tagToSubs.TryGetValue(key, out var existing))
                {
                    // Immutable sets are swapped in rather than mutated, so readers such as
                    // OnDataReceived can iterate without taking the lock.
                    _tagToSubs[key] = existing.Add(request.SubscriptionId);
                    firstSubscriber = false;
                }
                else
                {
                    _tagToSubs[key] = ImmutableHashSet.Create(request.SubscriptionId);
                    firstSubscriber = true;
                }
            }

            acks[i] = new SubscriptionAck(request.SubscriptionId, SubscriptionStatus.Active, PushdownResidual.Empty, null);
            toOpen.Add((request, key, firstSubscriber));
        }

        // Want() marks the live connection desired: connect now (if not already) and keep
        // it until the last subscription detaches.
        if (toOpen.Count > 0)
        {
            // Want comes before the background work, so the connection is marked desired even when
            // the open work returns early because the connection is down.
            _live.Want();
            // Open the wire subscriptions off the caller's thread so the host's Subscribe
            // path is not blocked on hub round trips.
            _ = Task.Run(() => OpenSubscriptionsAsync(sink, opts, toOpen));
        }

        return acks;
    }

    public void Unsubscribe(IReadOnlyList<Guid> subscriptionIds)
    {
        ArgumentNullException.ThrowIfNull(subscriptionIds);
        if (subscriptionIds.Count == 0)
        {
            return;
        }

        IHistorianClient client;
        lock (_stateLock)
        {
            client = _client;
        }

        var tagsToDrop = new List<TagKey>();
        lock (_subLock)
        {
            foreach (var sid in subscriptionIds)
            {
                // Drop the per-snapshot guard so a future Subscribe with this Guid re-snapshots.
                _snapshotted.TryRemove(sid, out _);
                // Unknown or already removed ids are skipped, so a duplicate Unsubscribe does
                // nothing.
                if (!_subToTag.TryRemove(sid, out var key))
                {
                    continue;
                }
                if (_tagToSubs.TryGetValue(key, out var set))
                {
                    var next = set.Remove(sid);
                    // The key is dropped only when its last subscriber leaves. Otherwise the
                    // smaller immutable set replaces the old one.
                    if (next.IsEmpty)
                    {
                        _tagToSubs.TryRemove(key, out _);
                        // The wire mark is cleared together with the last registry entry. A
                        // Subscribe that follows will claim the mark again and resubscribe.
                        _wireSubscribed.TryRemove(key, out _);
                        tagsToDrop.Add(key);
                    }
                    else
                    {
                        _tagToSubs[key] = next;
                    }
                }
            }
        }

        if (tagsToDrop.Count == 0)
        {
            return;
        }

        // Wire UnsubscribeFromTags off the caller's thread. Each drop takes the key's gate,
        // so it is serialized against the same key's Subscribe to keep
        // _tagToSubs/_wireSubscribed coherent (a first-Subscribe/last-Unsubscribe race).
        _ = Task.Run(async () =>
        {
            foreach (var key in tagsToDrop)
            {
                await UnsubscribeUpstreamAsync(client, key).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Issue the wire <c>UnsubscribeFromTags</c> for <paramref name="key"/>, holding its gate so
    /// the emptiness check and the wire call are atomic against a concurrent Subscribe.
    /// No-ops when a new subscriber already re-added the key.
    /// </summary>
    private async Task UnsubscribeUpstreamAsync(IHistorianClient client, TagKey key)
    {
        var gate = WireGate(key);
        try
        {
            // If the wait is cancelled, the gate was never taken, so return without releasing it.
            await gate.WaitAsync(_context.Lifetime).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // Re-check under the gate: a Subscribe that won the race re-added this key while we
            // were queued — unsubscribing now would desync its wire state.
            if (_tagToSubs.ContainsKey(key))
            {
                return;
            }
            await client.UnsubscribeAsync(key.Dataset, key.Tagname, _context.Lifetime).ConfigureAwait(false);
            // The cached data type is dropped only after the wire unsubscribe succeeds. The next
            // snapshot repopulates it.
            _tagDataType.TryRemove(key, out _);
        }
        catch (Exception ex)
        {
            // The remote may have already lost track (reconnect); the state is cleaned up
            // locally either way and a wire failure here is non-fatal.
            _log.LogWarning(ex, "Historian UnsubscribeAsync failed for {Dataset}/{Tag} on instance '{Id}'; continuing.",
                key.Dataset, key.Tagname, Id);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>The per-key gate serializing wire Subscribe/Unsubscribe (see <see cref="_wireGates"/>).</summary>
    private SemaphoreSlim WireGate(TagKey key) => _wireGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Off-thread subscribe work: SubscribeToTags for each new TagKey, then snapshot for
    /// EVERY grouped key on EVERY Subscribe. Snapshot runs unconditionally (not just on
    /// firstSubscriber) so a late subscriber to an already-subscribed key still
    /// gets a snapshot. <see cref="SnapshotAsync"/>'s TryAdd-first-wins guard decides
    /// whether to actually emit per Guid.
    /// </summary>
    private async Task OpenSubscriptionsAsync(
        ISubscriptionSink sink,
        HistorianOptions opts,
        List<(SubscriptionRequest Request, TagKey Key, bool FirstSubscriber)> toOpen)
    {
        // While there is no connection, the registry state set above stands and
        // OnConnectedAsync subscribes and snapshots every registered tag on the next connect.
        if (!_live.IsConnected)
        {
            return;
        }

        // Read the current client when this work runs, not when Subscribe was called, because a
        // renewal or config reload may have replaced it in between.
        IHistorianClient client = ((IHistorianLiveHost)this).CurrentClient;

        try
        {
            // One SubscribeToTags per TagKey. Wire identity is per TagKey, not per Guid.
            foreach (var key in toOpen.Select(o => o.Key).Distinct())
            {
                await SubscribeUpstreamAsync(client, key, _context.Lifetime).ConfigureAwait(false);
            }

            // Snapshot every grouped key on every Subscribe; a Guid is snapshotted exactly
            // once per connection (TryAdd-first-wins).
            foreach (var grp in toOpen.GroupBy(o => o.Key))
            {
                await SnapshotAsync(
                    sink,
                    client,
                    opts,
                    grp.Key,
                    grp.Select(o => o.Request.SubscriptionId),
                    catchUp: false).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Subscription state stays in _subToTag/_tagToSubs; the subscriptions are
            // re-opened on the next connect.
            _log.LogWarning(ex,
                "{Label}: opening {Count} subscription(s) on the live-data hub failed; they are kept and " +
                "opened on the next connect.",
                SourceLabel(_context), toOpen.Count);
            // A failure tells the live connection it is lost. The reconnect then replays registry
            // state through OnConnectedAsync.
            _live.Lost(ex);
        }
    }

    private async Task SubscribeUpstreamAsync(IHistorianClient client, TagKey key, CancellationToken ct)
    {
        var gate = WireGate(key);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Claiming the mark inside the gate makes the check and the mark atomic against
            // a concurrent Unsubscribe of the same key.
            if (!_wireSubscribed.TryAdd(key, 0))
            {
                return;
            }

            // Remove the mark when the wire call fails so the next connect retries it.
            try
            {
                await client.SubscribeAsync(key.Dataset, key.Tagname, ct).ConfigureAwait(false);
            }
            catch
            {
                // Remove the mark on failure so that a later subscribe or reconnect sends it
                // again. The exception is rethrown so the caller treats the connection as lost.
                _wireSubscribed.TryRemove(key, out _);
                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Snapshot dispatch: pending Guids get <see cref="EmitKind.Snapshot"/>, catchUp
    /// Guids get <see cref="EmitKind.Update"/>. Pending Guids then get SnapshotComplete.
    /// </summary>
    private async Task SnapshotAsync(
        ISubscriptionSink sink,
        IHistorianClient client,
        HistorianOptions opts,
        TagKey key,
        IEnumerable<Guid> subscriptionIds,
        bool catchUp)
    {
        // Snapshot ownership is per-Guid: if an earlier Subscribe already snapshotted this
        // Guid (still in _snapshotted, not yet Unsubscribed), the later call's TryAdd fails
        // and the Guid is dropped from `pending`. `caughtUp` tracks Guids whose snapshot was
        // emitted on a previous connection — a new value refreshes what may have changed
        // during the outage.
        var pending = new List<Guid>();
        var caughtUp = new List<Guid>();
        // Read the connection counter once, before any guard is touched. Every Guid in this call
        // is then stamped with the same connection id. A disconnect that happens mid-loop leaves
        // them older than the new counter, so the next catch-up still refreshes them.
        var connection = Volatile.Read(ref _hubConnection);
        foreach (Guid sid in subscriptionIds)
        {
            if (!_subToTag.ContainsKey(sid))
            {
                continue;
            }
            // The first call to stamp a Guid owns its snapshot; later calls on the same connection
            // fall through. After Unsubscribe removes the entry, the same Guid can win again.
            if (_snapshotted.TryAdd(sid, connection))
            {
                pending.Add(sid);
            }
            else if (catchUp && _snapshotted.TryGetValue(sid, out var seen) && seen < connection)
            {
                // Snapshot on a previous connection; refresh on this catch-up.
                // TryUpdate guards a parallel concurrent catchUp from emitting twice.
                if (_snapshotted.TryUpdate(sid, connection, seen))
                {
                    caughtUp.Add(sid);
                }
            }
        }

        // Nothing is fetched when every Guid is already current or was unsubscribed.
        if (pending.Count == 0 && caughtUp.Count == 0)
        {
            return;
        }

        // The snapshot reads the trailing DefaultLookback window. Example: with a 10-minute
        // lookback, a tag with no value in those 10 minutes emits no rows, only SnapshotComplete.
        var end = DateTime.UtcNow;
        var start = end - opts.DefaultLookback;

        TVQsResponse? response = null;
        try
        {
            response = await client.GetDataAsync(
                key.Dataset,
                new List<string> { key.Tagname },
                start,
                end,
                _context.Lifetime).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "Snapshot GetDataAsync failed for {Dataset}/{Tag}; emitting SnapshotComplete with no rows.",
                key.Dataset, key.Tagname);
        }

        // A failed fetch leaves response null. This then yields no rows, but subscribers still get
        // SnapshotComplete.
        var tagEnv = response?.Tags?.Where(e => e.TagInfo.Name == key.Tagname).Select(e => (TagDataEnvelope?)e).FirstOrDefault();
        if (tagEnv is not null)
        {
            // Cache the tag's data type so live updates from OnDataReceived build the same Value
            // column type.
            _tagDataType[key] = tagEnv.Value.TagInfo.DataType;

            if (tagEnv.Value.Data is { Count: > 0 })
            {
                // Single-tag request → the last entry is the snapshot value.
                TVQ tvq = tagEnv.Value.Data[^1];
                var rows = BuildSingleTvqRowset(tvq, tagEnv.Value.TagInfo.DataType);
                // The timestamp is converted to UTC ticks for the emit clock, matching the
                // Timestamp column.
                long hlc = tvq.Timestamp.ToUniversalTime().Ticks;

                foreach (var (sid, kind) in pending.Select(id => (id, EmitKind.Snapshot))
                    .Concat(caughtUp.Select(id => (id, EmitKind.Update))))
                {
                    try
                    {
                        sink.OnRows(sid, rows, kind, hlc);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex,
                            "Sink.OnRows threw on {Kind} push for {SubscriptionId} ({Dataset}/{Tag}).",
                            kind, sid, key.Dataset, key.Tagname);
                    }
                }
            }
        }

        // SnapshotComplete goes only to first-time Guids, even when no rows were found or the
        // fetch failed. Caught-up Guids already had it on an earlier connection.
        foreach (var sid in pending)
        {
            EmitSnapshotComplete(sink, sid);
        }
    }

    // ----- IHistorianLiveHost: the client, dispatch and credential surface on which the
    // shared HistorianLiveConnection is built. Explicit interface members keep them off
    // this type's public surface.

    IHistorianClient IHistorianLiveHost.CurrentClient
    {
        get { lock (_stateLock) { return _client; } }
    }

    IHistorianClient IHistorianLiveHost.RenewClient(IHistorianClient stale) => RenewClient(stale);

    /// <summary>
    /// Replaces the client the first time <paramref name="stale"/> is seen, so a rejected
    /// token is renewed once; later callers get the client that replaced it.
    /// </summary>
    private IHistorianClient RenewClient(IHistorianClient stale)
    {
        IHistorianClient? previous = null;
        IHistorianClient current;
        lock (_stateLock)
        {
            // First caller with the stale reference renews; racing callers piggyback on the
            // client that replaced it.
            if (!_disposed && ReferenceEquals(_client, stale))
            {
                previous = _client;
                _client = _clientFactory(_opts, _context.LoggerFactory);
            }
            current = _client;
        }

        // Dispose the replaced client outside the lock and kick the live connection so it
        // reconnects with the new client.
        if (previous is not null && !ReferenceEquals(previous, current))
        {
            DisposeQuietlyAsync(previous);
            // The live connection is still bound to the old client, so kick it to reconnect on the
            // new one.
            _live.Kick();
        }
        return current;
    }

    private async Task DisposeQuietlyAsync(IHistorianClient client)
    {
        try
        {
            await client.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Disposing a replaced Historian client for instance '{Id}' threw; continuing.", Id);
        }
    }

    string IHistorianLiveHost.CredentialFingerprint()
    {
        HistorianOptions opts;
        lock (_stateLock) { opts = _opts; }

        var auth = opts.Auth ?? new HistorianAuthOptions();
        var identity = _context.HostIdentity;
        string joined = string.Join(
            '\n',
            auth.Mode, auth.ClientId, auth.ClientSecret, auth.IdP?.Host, auth.IdP?.Port, auth.IdP?.UseTls,
            identity?.Enabled, identity?.ClientId, identity?.ClientSecret, identity?.IdPHost, identity?.IdPPort, identity?.IdPUseTls);
        // Only a SHA-256 hex digest of the auth and host-identity fields is returned, so the
        // fingerprint changes whenever any of them changes without exposing them. Null fields join
        // as empty strings.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
    }

    void IHistorianLiveHost.OnData(HubResponse response) => OnDataReceived(response);

    void IHistorianLiveHost.OnDisconnected()
    {
        // Bumping the counter marks every existing snapshot stamp as stale. The next
        // OnConnectedAsync catch-up then sends a fresh value for each subscription.
        Interlocked.Increment(ref _hubConnection);
        // The hub forgets wire subscriptions on disconnect. Clearing the marks lets
        // SubscribeUpstreamAsync send SubscribeToTags again on reconnect instead of skipping keys
        // it thinks are still subscribed.
        _wireSubscribed.Clear();
    }

    /// <inheritdoc />
    void IHistorianLiveHost.Report(PluginConnectionResult result) => _context.Connection.Report(result);

    Task IHistorianLiveHost.OnConnectedAsync(IHistorianClient client, CancellationToken cancellationToken)
        => OnConnectedAsync(client, cancellationToken);

    /// <summary>
    /// Connection handshake: re-issue upstream SubscribeToTags for every registered TagKey and
    /// snapshot it for the subscribers the hub just forgot.
    /// </summary>
    private async Task OnConnectedAsync(IHistorianClient client, CancellationToken cancellationToken)
    {
        // 1. Re-subscribe each registered tag upstream.
        foreach (var key in _tagToSubs.Keys.ToArray())
        {
            // This runs before the snapshot step, so values published after the snapshot read also
            // arrive as live updates.
            await SubscribeUpstreamAsync(client, key, cancellationToken).ConfigureAwait(false);
        }

        // 2. Snapshot each registered tag for the subscribers the hub just forgot.
        //    catchUp=true: the per-Guid guard prevents a double emit on the same connection.
        ISubscriptionSink? sink = SinkSnapshot();
        if (sink is null)
        {
            return;
        }

        HistorianOptions opts;
        lock (_stateLock)
        {
            opts = _opts;
        }

        // Each value is an immutable set, so the copied pairs stay stable while subscriptions
        // change.
        foreach (var kvp in _tagToSubs.ToArray())
        {
            // With catchUp true, Guids never snapshotted get Snapshot plus SnapshotComplete, and
            // Guids snapshotted on an older connection get an Update.
            await SnapshotAsync(sink, client, opts, kvp.Key, kvp.Value, catchUp: true).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Run <paramref name="call"/> on <paramref name="client"/>; when the Historian
    /// rejects the token, renew the client and try once more. <paramref name="call"/> receives
    /// the client so the retry runs on the renewed one. A second rejection is reported on the
    /// connection and rethrown.
    /// </summary>
    private async Task<T> WithTokenRefreshAsync<T>(IHistorianClient client, Func<IHistorianClient, Task<T>> call)
    {
        try
        {
            // The delegate receives the client, so the retry below runs on the renewed instance
            // rather than the captured one.
            return await call(client).ConfigureAwait(false);
        }
        catch (Exception ex) when (HistorianLiveConnection.IsUnauthorized(ex))
        {
            // Only an unauthorized failure falls through to the retry. Every other exception
            // propagates from the first attempt unchanged.
            _log.LogInformation(
                "{Label}: the Historian refused the token (401 Unauthorized); fetching a new one and trying once more.",
                SourceLabel(_context));
        }

        // Pass the client that was rejected, not whatever is current. RenewClient replaces it only
        // if it is still installed, so concurrent callers renew it once between them.
        IHistorianClient renewed = RenewClient(client);
        try
        {
            return await call(renewed).ConfigureAwait(false);
        }
        catch (Exception retryEx) when (HistorianLiveConnection.IsUnauthorized(retryEx))
        {
            // The single retry's rejection is terminal — report the concrete reason before
            // rethrowing.
            _context.Connection.Report(ClassifyFailure(renewed, retryEx, SourceLabel(_context)));
            // Only a second unauthorized result is reported here. A different failure on the retry
            // propagates without a report.
            throw;
        }
    }

    private void EmitSnapshotComplete(ISubscriptionSink sink, Guid subscriptionId)
    {
        try
        {
            sink.OnStatus(subscriptionId, SubscriptionStatus.SnapshotComplete, null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Sink.OnStatus threw on SnapshotComplete for {SubscriptionId}.", subscriptionId);
        }
    }

    /// <summary>
    /// Live value push. Called per hub invocation; emits a single-row CompoundRowSet to
    /// every subscription of the tag.
    /// </summary>
    private void OnDataReceived(HubResponse evt)
    {
        ISubscriptionSink? sink = SinkSnapshot();
        if (sink is null)
        {
            return;
        }

        var key = new TagKey(evt.Dataset, evt.Tagname);
        // Values for keys with no subscribers, for example ones arriving after the last
        // unsubscribe, are dropped.
        if (!_tagToSubs.TryGetValue(key, out var subs) || subs.IsEmpty)
        {
            return;
        }

        // Before any snapshot has cached a type, the value is built as Double.
        string? dataType = _tagDataType.TryGetValue(key, out var dt) ? dt : null;
        var rows = BuildSingleTvqRowset(evt.TVQ, dataType);
        long hlc = evt.TVQ.Timestamp.ToUniversalTime().Ticks;

        // subs is an immutable snapshot, so concurrent Subscribe and Unsubscribe calls do not
        // affect this loop.
        foreach (var sid in subs)
        {
            try
            {
                sink.OnRows(sid, rows, EmitKind.Update, hlc);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex,
                    "Sink.OnRows threw on update push for {SubscriptionId} ({Dataset}/{Tag}).",
                    sid, key.Dataset, key.Tagname);
            }
        }
    }

    private ISubscriptionSink? SinkSnapshot()
    {
        lock (_stateLock)
        {
            return _sink;
        }
    }

    private static bool TryMatchTemplate(List<DatasetTemplate> templates, string bindingPath, out string dataset, out string tag)
    {
        foreach (DatasetTemplate t in templates)
        {
            if (t.TryMatch(bindingPath, out string? captured))
            {
                dataset = t.Dataset;
                tag = captured!;
                return true;
            }
        }
        dataset = string.Empty;
        tag = string.Empty;
        return false;
    }

    private static CompoundRowSet BuildSingleTvqRowset(TVQ tvq, string? dataType)
    {
        // A null value is carried in the nulls mask, never as a real value.
        var nulls = tvq.Value is null ? new[] { true } : null;
        Column valueColumn = BuildSingleValueColumn(tvq.Value, dataType, nulls);

        // Live and snapshot pushes always carry exactly one row.
        const int rowCount = 1;
        return new CompoundRowSet(rowCount, new Column[]
        {
            new DateTimeColumn("Timestamp", null, new long[] { tvq.Timestamp.ToUniversalTime().Ticks }),
            valueColumn,
            new IntColumn("Quality", null, new[] { (int)tvq.Quality }),
        });
    }

    private static Column BuildSingleValueColumn(object? value, string? dataType, bool[]? nulls) =>
        NormalizeDataType(dataType) switch
        {
            "Int32" => new IntColumn("Value", nulls, new[] { value is null ? 0 : Convert.ToInt32(value) }),
            "Int64" => new LongColumn("Value", nulls, new[] { value is null ? 0L : Convert.ToInt64(value) }),
            "Single" => new FloatColumn("Value", nulls, new[] { value is null ? 0f : Convert.ToSingle(value) }),
            "Boolean" => new BoolColumn("Value", nulls, new[] { value is bool b ? b : value is not null && Convert.ToBoolean(value) }),
            "String" => new StringColumn("Value", nulls, new[] { value?.ToString() ?? string.Empty }),
            _ => new DoubleColumn("Value", nulls, new[] { value is null ? 0.0 : Convert.ToDouble(value) }),
        };

    private ConnectorRangeResponse GetCatalogRange(
        IHistorianClient client,
        CatalogResolution resolution,
        ConnectorRangeRequest request)
    {
        // Limit:0 short-circuit: the request needs zero rows — skip the upstream fetch and
        // answer empty + full residual.
        if (request.Pushdown.Limit == 0)
        {
            return new ConnectorRangeResponse(
                TagToRowset.EmptySchema(),
                PushdownResidual.From(request.Pushdown));
        }

        Dictionary<string, List<global::Selravo.Historian.Shared.Tag>>? grouped;
        try
        {
            // Refresh the token once if the Historian rejects it.
            grouped = WithTokenRefreshAsync(client, c =>
                c.GetTagsAsync(resolution.Dataset, resolution.Filter, _context.Lifetime)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "Historian GetTagsAsync failed for instance '{Id}' dataset '{Dataset}' topic '{Topic}' " +
                "filter '{Filter}'; returning empty rowset + full residual.",
                Id, resolution.Dataset, resolution.TopicName, resolution.Filter);
            return new ConnectorRangeResponse(
                TagToRowset.EmptySchema(),
                PushdownResidual.From(request.Pushdown));
        }

        IReadOnlyList<global::Selravo.Historian.Shared.Tag> tags = FlattenTags(grouped);
        // This is logged only at debug, and the empty result is still returned as a success.
        if (tags.Count == 0)
        {
            // Catalog-and-filter mismatch is the common silent-failure shape — zero
            // tags after filtering reads as "no data" to the operator; this keeps the
            // log evidence.
            _log.LogDebug(
                "Historian instance '{Id}' catalog '{Path}' returned zero tags (dataset='{Dataset}' " +
                "filter='{Filter}').",
                Id, $"{Id}/{resolution.Dataset}/{resolution.TopicName}", resolution.Dataset, resolution.Filter);
        }


        return new ConnectorRangeResponse(
            TagToRowset.Build(tags),
            PushdownResidual.From(request.Pushdown));
    }

    /// <summary>
    /// Flattens the grouped Historian response into one list. Order: User first, then
    /// System, then any other groups — a deterministic shape.
    /// </summary>
    private static IReadOnlyList<global::Selravo.Historian.Shared.Tag> FlattenTags(
        Dictionary<string, List<global::Selravo.Historian.Shared.Tag>>? grouped)
    {
        // Both a null or empty dictionary and buckets that are all empty give an empty array.
        if (grouped is null || grouped.Count == 0)
        {
            return Array.Empty<global::Selravo.Historian.Shared.Tag>();
        }

        // Pre-size by total count so we don't re-allocate while copying.
        var totalCount = 0;
        foreach (var bucket in grouped.Values)
        {
            totalCount += bucket?.Count ?? 0;
        }
        if (totalCount == 0)
        {
            return Array.Empty<global::Selravo.Historian.Shared.Tag>();
        }

        var sink = new List<global::Selravo.Historian.Shared.Tag>(totalCount);
        // User tags come first, then System tags, then the remaining groups in dictionary
        // enumeration order.
        AppendIfPresent(grouped, "User", sink);
        AppendIfPresent(grouped, "System", sink);
        foreach (var kvp in grouped)
        {
            // These groups were already copied above, so they are skipped here to avoid
            // duplicates.
            if (kvp.Key is "User" or "System")
            {
                continue;
            }
            if (kvp.Value is not null)
            {
                sink.AddRange(kvp.Value);
            }
        }

        return sink;
    }

    private static void AppendIfPresent(
        Dictionary<string, List<global::Selravo.Historian.Shared.Tag>> grouped,
        string key,
        List<global::Selravo.Historian.Shared.Tag> sink)
    {
        if (grouped.TryGetValue(key, out var bucket) && bucket is not null)
        {
            sink.AddRange(bucket);
        }
    }

    private ConnectorRangeResponse GetTagDataRange(
        HistorianOptions opts,
        IHistorianClient client,
        string dataset,
        string tagname,
        ConnectorRangeRequest request)
    {
        // Resolve the window from the pushdown's Timestamp comparisons, defaulted to the
        // trailing window ending now. The Timestamp comparisons are stripped from the
        // residual below, so the host re-applies them.
        (long lowerTicks, long upperTicks) = TimestampBounds.Extract(request.Pushdown.Predicate);

        DateTime start, end;
        // TimestampBounds reports a missing bound as long.MinValue or long.MaxValue, which these
        // flags detect.
        bool hasLower = lowerTicks != long.MinValue, hasUpper = upperTicks != long.MaxValue;
        DateTime now = DateTime.UtcNow;
        // With no bounds, the window is the trailing DefaultLookback ending now. An upper-only
        // bound is measured back from that bound, and a lower-only bound runs to now.
        if (!hasLower && !hasUpper)
        {
            end = now;
            start = end - opts.DefaultLookback;
        }
        else if (hasLower && hasUpper)
        {
            start = new DateTime(lowerTicks, DateTimeKind.Utc);
            end = new DateTime(upperTicks, DateTimeKind.Utc);
        }
        else if (hasLower)
        {
            start = new DateTime(lowerTicks, DateTimeKind.Utc);
            end = now;
        }
        else
        {
            end = new DateTime(upperTicks, DateTimeKind.Utc);
            start = end - opts.DefaultLookback;
        }

        // The residual is computed once and shared by every return below, so the host always
        // re-applies the Timestamp comparisons.
        PushdownResidual residual = TimestampBounds.StripTimestampComparisons(request.Pushdown);

        ConnectorRangeResponse FullResidual(CompoundRowSet rows)
        {
            return new ConnectorRangeResponse(rows, residual);
        }

        // This is reachable when both bounds are inverted, or when a lower bound lies in the
        // future with the end set to now.
        if (start > end)
        {
            // Both endpoints present but inverted: an empty window.
            return FullResidual(new CompoundRowSet(0, Array.Empty<Column>()));
        }

        TVQsResponse? response;
        try
        {
            // Refresh the token once if the Historian rejects it.
            response = WithTokenRefreshAsync(client, c => c.GetDataAsync(
                    dataset,
                    new List<string> { tagname },
                    start,
                    end,
                    _context.Lifetime)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Gateway failure — return empty rows so the host gets an empty answer
            // rather than an exception, with the Timestamp-stripped residual.
            _log.LogWarning(ex,
                "Historian GetDataAsync failed for {Dataset}/{Tag} window [{Start:O}, {End:O}]; " +
                "returning empty + Timestamp-stripped residual.",
                dataset, tagname, start, end);
            return FullResidual(new CompoundRowSet(0, Array.Empty<Column>()));
        }

        TagDataEnvelope? envelope = response?.Tags?.FirstOrDefault(e => e.TagInfo.Name == tagname);
        // A missing envelope or an empty data list gives zero rows instead of an error.
        if (envelope is null || envelope.Value.Data is null || envelope.Value.Data.Count == 0)
        {
            return FullResidual(new CompoundRowSet(0, Array.Empty<Column>()));
        }

        return BuildRangeResponse(envelope.Value, residual);
    }

    private void OnConfigChanged(IConfiguration section)
    {
        // A reload that arrives after dispose is ignored.
        if (_disposed)
        {
            return;
        }

        HistorianOptions opts;
        try
        {
            // A bind failure keeps every previous field, including the client.
            opts = HistorianPluginModule.BindOptions(section);
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "Failed to re-bind HistorianOptions on config reload for instance '{Id}'; keeping previous options.", Id);
            return;
        }

        HistorianOptions oldOpts;
        bool connectionChanged;
        IHistorianClient? oldClientToDispose = null;
        bool descriptorsChanged;
        lock (_stateLock)
        {
            oldOpts = _opts;
            // The host is compared without case and the client name with case. Any difference here
            // or in auth triggers a new client.
            connectionChanged = !string.Equals(opts.Host, oldOpts.Host, StringComparison.OrdinalIgnoreCase)
                || opts.Port != oldOpts.Port
                || opts.UseTls != oldOpts.UseTls
                || !string.Equals(opts.ClientName, oldOpts.ClientName, StringComparison.Ordinal)
                || AuthChanged(opts.Auth, oldOpts.Auth);

            (HashSet<string> newBindings, List<string> newWireForms, List<DatasetTemplate> newDatasetTemplates, Dictionary<string, CatalogResolution> newCatalog) = BuildCatalog(Id, opts, _log);
            // Only binding paths and wire forms affect the descriptor. A filter-only change does
            // not re-advertise.
            descriptorsChanged = !newBindings.SetEquals(_bindingPaths) || !TemplateSetEquals(newWireForms, _wireFormTemplates);

            _opts = opts;
            _bindingPaths = newBindings;
            _wireFormTemplates = newWireForms;
            _datasetTemplates = newDatasetTemplates;
            _catalog = newCatalog;

            if (connectionChanged)
            {
                oldClientToDispose = _client;
                // The new client is installed under the same lock as the new options, so readers
                // never see new options with the old client.
                _client = _clientFactory(opts, _context.LoggerFactory);
            }
        }

        // Dispose the previous client so its HttpClient + SignalR resources aren't leaked.
        if (oldClientToDispose is not null)
        {
            try
            {
                // The old client is disposed after the lock is released, so readers are not
                // blocked.
                oldClientToDispose.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Disposing previous Historian client for instance '{Id}' threw; continuing.", Id);
            }
        }

        if (connectionChanged)
        {
            _log.LogInformation("Historian instance '{Id}' reconnected to {Host}:{Port}.", Id, opts.Host, opts.Port);
            // The health reset and the kick happen after the swap, so reconnects use the new
            // client.
            _context.Connection.SettingsApplied();
            // Kick so the live connection reconnects immediately against the new client.
            _live.Kick();
        }
        if (descriptorsChanged)
        {
            _log.LogInformation("Historian instance '{Id}' descriptors changed; re-advertising.", Id);
            // Raised last and outside the lock, so handlers that call Describe see the new state.
            DescriptorsChanged?.Invoke(this);
        }
    }

    // ------- Lifecycle -------

    public async Task<PluginTestResult> TestAsync(CancellationToken cancellationToken)
    {
        IHistorianClient client;
        HistorianOptions opts;
        lock (_stateLock)
        {
            opts = _opts;
            client = _client;
        }

        // Pick the first configured Dataset purely as a tag-name-listing scope.
        // An empty response from a real Dataset is still a successful connection-and-auth
        // round trip; this method's job is to surface credential / host / network failures
        // the operator can fix from the settings page.
        string? probeDataset = null;
        // The first dataset with a non-blank name is probed. Null entries and blank datasets are
        // skipped.
        if (opts.Datasets is not null)
        {
            foreach (var topicOptions in opts.Datasets.Values)
            {
                if (topicOptions is not null && !string.IsNullOrWhiteSpace(topicOptions.Dataset))
                {
                    probeDataset = topicOptions.Dataset;
                    break;
                }
            }
        }

        var sw = Stopwatch.StartNew();
        // With no usable dataset, the test fails without any network call.
        if (probeDataset is null)
        {
            sw.Stop();
            return PluginTestResult.Failed(
                summary: "No datasets configured - add at least one entry to enable Test.",
                elapsed: sw.Elapsed,
                errors: new[]
                {
                    new PluginTestError(Criterion: "Datasets configured", Detail: "No datasets configured - add at least one entry to enable Test.", Field: "Datasets"),
                },
                diagnostics: new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["host"] = opts.Host,
                    ["port"] = opts.Port.ToString(),
                    ["useTls"] = opts.UseTls.ToString(),
                });
        }

        // Refresh the token once if the Historian rejects it.
        try
        {
            // A probe returning zero tags still passes, because reaching the server and
            // authenticating is what is being tested.
            IReadOnlyDictionary<string, List<global::Selravo.Historian.Shared.Tag>>? grouped = await WithTokenRefreshAsync(client, c =>
                c.GetTagsAsync(probeDataset, null, cancellationToken)).ConfigureAwait(false);
            sw.Stop();

            var totalTags = 0;
            if (grouped is not null)
            {
                foreach (var bucket in grouped.Values)
                {
                    totalTags += bucket?.Count ?? 0;
                }
            }

            return PluginTestResult.Passed(
                summary: $"Historian reachable at {opts.Host}:{opts.Port}; dataset '{probeDataset}' returned {totalTags} tag(s).",
                elapsed: sw.Elapsed,
                diagnostics: new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["host"] = opts.Host,
                    ["port"] = opts.Port.ToString(),
                    ["useTls"] = opts.UseTls.ToString(),
                    ["probedDataset"] = probeDataset,
                    ["tagCount"] = totalTags.ToString(),
                });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that it does not appear as a connectivity failure.
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            return PluginTestResult.Failed(
                summary: "Historian probe failed: " + ex.Message,
                elapsed: sw.Elapsed,
                errors: new[]
                {
                    new PluginTestError(Criterion: "Connectivity", Detail: ex.GetType().Name + ": " + ex.Message, Field: null),
                },
                diagnostics: new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["host"] = opts.Host,
                    ["port"] = opts.Port.ToString(),
                    ["useTls"] = opts.UseTls.ToString(),
                    ["probedDataset"] = probeDataset,
                });
        }
    }

    /// <summary>
    /// On-demand reachability probe. Authenticates on the cached client (shared with the
    /// <see cref="GetRange"/> path, so no second client is opened), with one token refresh
    /// on rejection.
    /// </summary>
    /// <remarks>
    /// Returns <see cref="PluginConnectionResult.NoResult"/> while the live connection is
    /// active. Cancellation of <paramref name="cancellationToken"/> propagates as
    /// <see cref="OperationCanceledException"/>; every other failure is classified by
    /// <see cref="ClassifyFailure"/>.
    /// </remarks>
    public async Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
        // A running live connection owns the connection state and reports it.
        if (_live.IsActive)
        {
            // While the live connection is active it reports health itself, so the probe reports
            // nothing to avoid a conflicting result.
            return PluginConnectionResult.NoResult;
        }

        IHistorianClient client;
        lock (_stateLock)
        {
            client = _client;
        }

        try
        {
            await WithTokenRefreshAsync(client, async c =>
            {
                await c.EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false);
            return PluginConnectionResult.Connected;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        // Any other failure — credential rejection, unreachable host, network error —
        // reports through the same structured classifier the sources tile uses.
        catch (Exception ex)
        {
            // The failure is classified against the client captured before the call, even if a
            // retry renewed it.
            return ClassifyFailure(client, ex, SourceLabel(_context));
        }
    }

    /// <summary>
    /// Map a failure onto the tile's structured connection result. A client the factory
    /// refused (<see cref="RefusedHistorianClient"/>) reports its own reason; anything else
    /// goes through the shared classifier with the client's current auth posture.
    /// </summary>
    internal static PluginConnectionResult ClassifyFailure(IHistorianClient client, Exception ex, string label)
    {
        // A client the factory refused at construction reports its reason verbatim.
        if (client is RefusedHistorianClient refused)
        {
            // A refused client never attempted a connection, so its own reason is the whole
            // answer.
            return PluginConnectionResult.Refused(refused.Reason);
        }

        ConnectionAuthResult? auth = client.CurrentAuth();
        return ConnectionFailureClassifier.Classify(
            ex,
            "the Historian",
            label,
            SourcesPage,
            tokenSent: auth?.SendsToken,
            hostSignInOff: auth?.HostSignInOff ?? false).ToResult();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first, so a repeated dispose, config reloads and RenewClient all stop
        // early.
        _disposed = true;

        try
        {
            _configSubscription?.Dispose();
        }
        catch
        {
            // best-effort
        }

        // Live connection first, so no dispatch races the client disposal below.
        await _live.DisposeAsync().ConfigureAwait(false);

        IHistorianClient client;
        lock (_stateLock)
        {
            client = _client;
        }
        try
        {
            await client.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Historian client disposal threw for instance '{Id}'.", Id);
        }
    }

    // Builds the flat binding-path surface, the wire-form templates and the catalog
    // dictionary. Extracted so OnConfigChanged can rebuild it after a reload.
    //
    // Each topic appears at its own `Id/Topic` catalog path. Wire-form templates are
    // emitted once per DISTINCT Dataset across the topic set (not per topic): several
    // topics on the same Dataset share one `Id/Dataset/{Tag}` template.
    private static (HashSet<string> BindingPaths, List<string> WireFormTemplates, List<DatasetTemplate> DatasetTemplates, Dictionary<string, CatalogResolution> Catalog) BuildCatalog(
        string instanceId,
        HistorianOptions opts,
        ILogger? log = null)
    {
        var bindingPaths = new HashSet<string>(StringComparer.Ordinal);
        var wireFormTemplates = new List<string>();
        var datasetTemplates = new List<DatasetTemplate>();
        var catalog = new Dictionary<string, CatalogResolution>(StringComparer.Ordinal);

        // With no datasets, every collection is empty, so Describe advertises nothing.
        if (opts.Datasets is null || opts.Datasets.Count == 0)
        {
            return (bindingPaths, wireFormTemplates, datasetTemplates, catalog);
        }

        // Track distinct datasets across the topic set so multiple topics on the same
        // Dataset produce one wire-form.
        var distinctDatasets = new HashSet<string>(StringComparer.Ordinal);

        foreach (KeyValuePair<string, HistorianTopicOptions> kvp in opts.Datasets)
        {
            string topicName = kvp.Key;
            HistorianTopicOptions topic = kvp.Value;

            // Entries with an empty key, null options or a blank Dataset are logged and skipped
            // without failing the build.
            if (string.IsNullOrEmpty(topicName) || topic is null)
            {
                log?.LogWarning(
                    "Historian instance '{Id}': empty topic key or null topic options in Datasets - skipping.",
                    instanceId);
                continue;
            }
            if (string.IsNullOrWhiteSpace(topic.Dataset))
            {
                log?.LogWarning(
                    "Historian instance '{Id}' topic '{Topic}': empty Dataset - skipping (the historian client needs a dataset to query).",
                    instanceId,
                    topicName);
                continue;
            }

            string path = $"{instanceId}/{topicName}";

            // Paths are compared ordinally, so keys that differ only in case are two separate
            // paths.
            if (!bindingPaths.Add(path))
            {
                log?.LogWarning(
                    "Historian instance '{Id}' topic '{Topic}': duplicate path; ignored.",
                    instanceId,
                    topicName);
                continue;
            }

            // A missing Filter becomes an empty string, so the catalog never holds a null filter.
            catalog[path] = new CatalogResolution(topic.Dataset, topicName, topic.Filter ?? string.Empty);
            // Only datasets belonging to topics that were accepted get a template.
            distinctDatasets.Add(topic.Dataset);
        }

        // One wire-form per distinct Dataset (NOT per topic — multiple
        // topics can target the same Dataset).
        foreach (var dataset in distinctDatasets)
        {
            DatasetTemplate template = DatasetTemplate.Build(instanceId, dataset);
            datasetTemplates.Add(template);
            wireFormTemplates.Add(template.WireForm);
        }

        // Descending-Dataset-length sort: most-specific (longest) template scans first so
        // a tag name whose last segment contains the Dataset string doesn't accidentally
        // match a shorter Dataset's template.
        datasetTemplates = datasetTemplates
            .OrderByDescending(t => t.Dataset.Length)
            .ToList();

        return (bindingPaths, wireFormTemplates, datasetTemplates, catalog);
    }

    /// <summary>
    /// Startup breadcrumb: which catalog paths this instance publishes and their Dataset/Topic/
    /// Filter shape. Makes "are catalog paths published" a one-glance yes/no in
    /// the boot log.
    /// </summary>
    private static void LogStartupCatalog(string instanceId, Dictionary<string, CatalogResolution> catalog, ILogger? log)
    {
        if (log is null)
        {
            return;
        }
        foreach (KeyValuePair<string, CatalogResolution> kvp in catalog)
        {
            log.LogInformation(
                "Historian instance '{Id}' published catalog '{Path}' (dataset='{Dataset}' topic='{Topic}' filter='{Filter}').",
                instanceId,
                kvp.Key,
                kvp.Value.Dataset,
                kvp.Value.TopicName,
                kvp.Value.Filter);
        }
    }

    /// <summary>Case-sensitive set-equality for descriptor wire-form comparison.</summary>
    private static bool TemplateSetEquals(List<string> a, List<string> b)
    {
        // Equal counts plus set equality treat the same wire forms in any order as unchanged.
        if (a.Count != b.Count)
        {
            return false;
        }
        var set = new HashSet<string>(a, StringComparer.Ordinal);
        return set.SetEquals(b);
    }

    private static bool AuthChanged(HistorianAuthOptions? a, HistorianAuthOptions? b)
    {
        // Missing auth or IdP sections compare as defaults, so null and an empty section count as
        // the same.
        a ??= new HistorianAuthOptions();
        b ??= new HistorianAuthOptions();

        var aIdp = a.IdP ?? new HistorianIdPOptions();
        var bIdp = b.IdP ?? new HistorianIdPOptions();

        return a.Mode != b.Mode
            || !string.Equals(a.ClientId, b.ClientId, StringComparison.Ordinal)
            || !string.Equals(a.ClientSecret, b.ClientSecret, StringComparison.Ordinal)
            || !string.Equals(aIdp.Host, bIdp.Host, StringComparison.OrdinalIgnoreCase)
            || aIdp.Port != bIdp.Port
            || aIdp.UseTls != bIdp.UseTls;
    }

    private static IHistorianClient DefaultClientFactory(
        HistorianOptions opts,
        ILoggerFactory loggerFactory,
        IConnectorPluginContext context)
    {
        // A configured-but-blank host would only surface later as a confusing connect
        // failure; report it here as a structured connection refusal.
        string? blankHost = BlankHostRefusal(opts);
        // A blank host yields a refused client and not an exception, so construction and reload
        // always succeed.
        if (blankHost is not null)
        {
            return new RefusedHistorianClient(blankHost);
        }

        try
        {
            return new HistorianClientAdapter(BuildClient(opts, loggerFactory, context));
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException)
        {
            return new RefusedHistorianClient(
                $"The Historian address {opts.Host}:{opts.Port} is not valid: {PluginFailure.Describe(ex)}");
        }
    }

    /// <summary>
    /// The refusal for a configured-but-blank host/IP, or null when the host names
    /// something.
    /// </summary>
    internal static string? BlankHostRefusal(HistorianOptions opts) =>
        string.IsNullOrWhiteSpace(opts.Host)
            ? "Host is not configured: set the Historian's host name or IP address."
            : null;

    private static Client BuildClient(HistorianOptions opts, ILoggerFactory loggerFactory, IConnectorPluginContext context)
    {
        var serverConfig = new ClientConfig
        {
            Host = opts.Host,
            Port = opts.Port,
            UseTls = opts.UseTls,
        };
        var hostAuth = opts.Auth ?? new HistorianAuthOptions();
        var authConfig = new AuthConfig
        {
            Mode = hostAuth.Mode,
            ClientId = hostAuth.ClientId,
            ClientSecret = hostAuth.ClientSecret,
            IdP = hostAuth.IdP is null
                ? new IdPConfig()
                : new IdPConfig
                {
                    Host = hostAuth.IdP.Host,
                    Port = hostAuth.IdP.Port,
                    UseTls = hostAuth.IdP.UseTls,
                },
        };
        serverConfig.Auth = authConfig;

        // Every instance shares this directory under the temp path.
        var clientConfigDir = Path.Combine(Path.GetTempPath(), "selravo-connector-historian");
        return new Client(
            clientConfig: serverConfig,
            clientName: opts.ClientName,
            storeForwardPath: clientConfigDir,
            logger: loggerFactory.CreateLogger("Selravo.Historian.Client"),
            hostIdentity: () => ToCoreIdentity(context.HostIdentity),
            // The client names its connection after the source the tile shows.
            connection: new ClientConnectionName(SourceLabel(context), SourcesPage));
    }

    /// <summary>
    /// This source's name as the operator knows it: the display name when one is set,
    /// else the configured alias, else the internal id.
    /// </summary>
    internal static string SourceLabel(IConnectorPluginContext context) =>
        $"Historian source '{context.Name ?? context.Alias ?? context.Id}'";

    /// <summary>
    /// Bridge the SDK's host identity into the core auth shape. The mapping is
    /// field-by-field — no logic.
    /// </summary>
    private static PulseHostIdentity? ToCoreIdentity(HostPulseIdentity? host) =>
        host is null
            ? null
            : new PulseHostIdentity(
                AuthEnabled: host.Enabled,
                ClientId: host.ClientId,
                ClientSecret: host.ClientSecret,
                Host: host.IdPHost,
                Port: host.IdPPort,
                UseTls: host.IdPUseTls);

    private static ConnectorRangeResponse WholeRequestResidualEmpty(ConnectorRangeRequest request)
    {
        return new ConnectorRangeResponse(
            new CompoundRowSet(0, Array.Empty<Column>()),
            PushdownResidual.From(request.Pushdown));
    }

    // Materialise the envelope's TVQ list into Timestamp, Value and Quality columns; the
    // Value column's type follows the tag's DataType. Null values are carried in the
    // nulls mask, never collapsed to a type default.
    private static ConnectorRangeResponse BuildRangeResponse(
        TagDataEnvelope envelope,
        PushdownResidual residual)
    {
        IReadOnlyList<TVQ> tvqs = envelope.Data;
        int count = tvqs.Count;

        var timestamps = new long[count];
        var qualities = new int[count];
        for (int i = 0; i < count; i++)
        {
            timestamps[i] = tvqs[i].Timestamp.ToUniversalTime().Ticks;
            qualities[i] = tvqs[i].Quality;
        }

        Column valueColumn = BuildValueColumn(tvqs, envelope.TagInfo.DataType);

        var rows = new CompoundRowSet(
            RowCount: count,
            Columns: new Column[]
            {
                new DateTimeColumn("Timestamp", null, timestamps),
                valueColumn,
                new IntColumn("Quality", null, qualities),
            });

        return new ConnectorRangeResponse(rows, residual);
    }

    private static Column BuildValueColumn(IReadOnlyList<TVQ> data, string? dataType)
    {
        int count = data.Count;
        bool[]? nulls = BuildNullsMask(data);
        string normalized = NormalizeDataType(dataType);
        switch (normalized)
        {
            case "Int32":
            {
                var arr = new int[count];
                for (int i = 0; i < count; i++)
                {
                    // Conversion failures such as a non-numeric string throw out of the range
                    // build.
                    object? v = data[i].Value;
                    arr[i] = v is null ? 0 : Convert.ToInt32(v);
                }
                return new IntColumn("Value", nulls, arr);
            }
            case "Int64":
            {
                var arr = new long[count];
                for (int i = 0; i < count; i++)
                {
                    object? v = data[i].Value;
                    arr[i] = v is null ? 0L : Convert.ToInt64(v);
                }
                return new LongColumn("Value", nulls, arr);
            }
            case "Single":
            {
                var arr = new float[count];
                for (int i = 0; i < count; i++)
                {
                    object? v = data[i].Value;
                    arr[i] = v is null ? 0F : Convert.ToSingle(v);
                }
                return new FloatColumn("Value", nulls, arr);
            }
            case "Boolean":
            {
                var arr = new bool[count];
                for (int i = 0; i < count; i++)
                {
                    object? v = data[i].Value;
                    // A bool is taken as is. Any other non-null value goes through
                    // Convert.ToBoolean, and null becomes false under the mask.
                    arr[i] = v is bool b ? b : (v is not null && Convert.ToBoolean(v));
                }
                return new BoolColumn("Value", nulls, arr);
            }
            case "String":
            {
                var arr = new string[count];
                for (int i = 0; i < count; i++)
                {
                    object? v = data[i].Value;
                    arr[i] = v?.ToString() ?? string.Empty;
                }
                return new StringColumn("Value", nulls, arr);
            }
            default:
            {
                // Any other type is read as double.
                var arr = new double[count];
                for (int i = 0; i < count; i++)
                {
                    object? v = data[i].Value;
                    arr[i] = v is null ? 0.0 : Convert.ToDouble(v);
                }
                return new DoubleColumn("Value", nulls, arr);
            }
        }
    }

    /// <summary>
    /// Returns a per-row mask telling which rows have a null TVQ value, or
    /// <c>null</c> when no null values are present (the dense case).
    /// </summary>
    private static bool[]? BuildNullsMask(IReadOnlyList<TVQ> data)
    {
        bool[]? mask = null;
        for (int i = 0; i < data.Count; i++)
        {
            if (data[i].Value is null)
            {
                // The mask is allocated only at the first null, so dense data returns null.
                mask ??= new bool[data.Count];
                mask[i] = true;
            }
        }
        return mask;
    }

    /// <summary>
    /// Strips the <c>"System."</c> prefix off .NET CLR type names so the dataType
    /// string can be matched against the per-type string labels.
    /// </summary>
    private static string NormalizeDataType(string? dataType)
    {
        if (string.IsNullOrEmpty(dataType))
        {
            // A missing data type is treated as Double, which is the default branch of both column
            // builders.
            return "Double";
        }
        const string SystemPrefix = "System.";
        // Example: "System.Int32" becomes "Int32". The case labels are matched case-sensitively
        // after the prefix is stripped.
        if (dataType.StartsWith(SystemPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return dataType[SystemPrefix.Length..];
        }
        return dataType;
    }
}
