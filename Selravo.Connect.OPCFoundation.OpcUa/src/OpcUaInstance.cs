/*
 * Exposes one OPC UA server as a datasource. StartAsync launches a background loop that connects
 * and browses variables, retrying every ten seconds until a browse succeeds, then publishes a
 * path-to-node-id catalog and raises DescriptorsChanged. Describe, GetRange and Subscribe all read
 * that catalog, so none of them finds any path until it is loaded. Range reads are history reads
 * that the caller waits on; subscriptions record a subscription-to-node mapping, then a background
 * task sends each one its current value, adds monitored items, and OnValueChanged fans later
 * client data changes out as updates. AttachSink must come before Subscribe, otherwise every
 * request is faulted.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.OPCFoundation.OpcUa;

/// <summary>
/// One OPC UA server connection. The Variable nodes found by browsing <c>Objects</c> down to
/// <see cref="OpcUaOptions.BrowseDepth"/> become binding paths <c>{Id}/{dotted display path}</c>; the
/// catalog is read in the background after start and re-read until it succeeds. Range reads are raw
/// HistoryReads over the pushdown's Timestamp bounds (<see cref="OpcUaOptions.DefaultLookback"/> when
/// unbounded); live subscriptions send the current value as the snapshot, then the monitored item's
/// data changes as updates. Quality is the classic OPC quality byte of the status code.
/// </summary>
internal sealed class OpcUaInstance : IConnectorPlugin, IDatasource, IConnectablePlugin
{
    /// <summary>
    /// Pause between failed connect-or-browse attempts; it is awaited on the instance token, so
    /// disposal ends the wait at once.
    /// </summary>
    private static readonly TimeSpan CatalogRetryDelay = TimeSpan.FromSeconds(10);

    private readonly IConnectorPluginContext _context;
    private readonly OpcUaOptions _options;
    private readonly IOpcUaClient _client;
    private readonly ILogger _log;
    /// <summary>
    /// Linked to the host lifetime, so either the host shutting down or DisposeAsync stops the
    /// catalog loop, the live-start tasks and the monitored-item removals.
    /// </summary>
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Guards the _catalog and _sink references only; readers take the reference under the lock and
    /// use the object outside it, which holds because the catalog is replaced whole, never mutated.
    /// </summary>
    private readonly object _lock = new();

    // Binding path -> node id. Swapped whole once the browse is done.
    private IReadOnlyDictionary<string, string> _catalog = new Dictionary<string, string>(StringComparer.Ordinal);
    // Subscription id -> node id.
    private readonly ConcurrentDictionary<Guid, string> _subToNode = new();
    /// <summary>
    /// Null until AttachSink; while null, Subscribe faults every request and OnValueChanged drops
    /// changes.
    /// </summary>
    private ISubscriptionSink? _sink;
    private Task? _catalogTask;
    /// <summary>
    /// Set when a connect or browse attempt fails while the client reports no session, cleared
    /// after each successful connect; ProbeConnectionAsync turns it into Unreachable rather than
    /// Connecting.
    /// </summary>
    private volatile string? _connectFailure;
    private volatile bool _disposed;

    public OpcUaInstance(IConnectorPluginContext context, OpcUaOptions options, IOpcUaClient client, ILogger logger)
    {
        _context = context;
        _options = options;
        _client = client;
        _log = logger;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(context.Lifetime);
        // Hooked for the instance's whole life so monitored-item changes reach OnValueChanged;
        // DisposeAsync unhooks it.
        _client.ValueChanged += OnValueChanged;
    }

    public string Id => _context.Id;

    public IDatasource Datasource => this;

    public event Action<IConnectorPlugin>? DescriptorsChanged;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Start returns at once without waiting on the server; the task is kept so DisposeAsync
        // can await the loop before disposing the client.
        _catalogTask = Task.Run(() => LoadCatalogAsync(_cts.Token));
        return Task.CompletedTask;
    }

    private async Task LoadCatalogAsync(CancellationToken ct)
    {
        // The loop ends only on a successful browse or on cancellation; every other failure is
        // logged and retried after the delay.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _client.ConnectAsync(ct).ConfigureAwait(false);
                _connectFailure = null;
                var variables = await _client.BrowseVariablesAsync(_options.BrowseDepth, ct).ConfigureAwait(false);
                var catalog = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var v in variables)
                    catalog.TryAdd(Id + "/" + v.Path, v.NodeId);
                lock (_lock)
                {
                    // The dictionary is complete before the swap, so a concurrent reader sees
                    // either the old catalog or the whole new one.
                    _catalog = catalog;
                }
                _log.LogInformation("OPC UA instance '{Id}': {Count} variable(s) from {Url}.", Id, catalog.Count, _options.Url);
                // Raised after the swap so a handler that calls Describe already sees the new
                // paths.
                DescriptorsChanged?.Invoke(this);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this token ends quietly; an OperationCanceledException
                // raised without it falls to the next handler and is retried.
                return;
            }
            catch (Exception ex)
            {
                // A browse error on a live session is not recorded as a connect failure, because
                // _connectFailure was already cleared earlier in this attempt.
                if (!_client.IsConnected)
                    _connectFailure = PluginFailure.Describe(ex);
                _log.LogWarning(ex, "OPC UA instance '{Id}': could not browse {Url}; retrying in {Delay}.", Id, _options.Url, CatalogRetryDelay);
            }

            try { await Task.Delay(CatalogRetryDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private IReadOnlyDictionary<string, string> Catalog()
    {
        lock (_lock)
        {
            return _catalog;
        }
    }

    // ----- IDatasource -----

    public IReadOnlyList<DatasourceDescriptor> Describe()
    {
        var catalog = Catalog();
        // Until the first browse succeeds, or when it finds no variables, no descriptor is
        // advertised.
        if (catalog.Count == 0)
            return Array.Empty<DatasourceDescriptor>();
        // One descriptor whose fixed paths are every catalog key, with no templates and no
        // parameters.
        return new[]
        {
            new DatasourceDescriptor("opcua:" + Id, Array.Empty<ParameterDescriptor>(), catalog.Keys.ToArray(), Array.Empty<string>(),
                Alias: _context.Alias),
        };
    }

    public ConnectorRangeResponse GetRange(ConnectorRangeRequest request)
    {
        // An unknown path returns zero rows and zero columns and hands the whole pushdown back as
        // residual.
        if (!Catalog().TryGetValue(request.BindingPath, out var nodeId))
            return new ConnectorRangeResponse(new CompoundRowSet(0, Array.Empty<Column>()), PushdownResidual.From(request.Pushdown));

        // Missing bounds come back as long.MinValue and long.MaxValue. With neither bound, a
        // one-hour DefaultLookback and a call at 12:00 UTC, the window is 11:00 to 12:00; with
        // only an upper bound, it is that bound minus the lookback up to the bound.
        var (lo, hi) = TimestampBounds.Extract(request.Pushdown.Predicate);
        var end = hi < long.MaxValue ? new DateTime(hi, DateTimeKind.Utc) : DateTime.UtcNow;
        var start = lo > long.MinValue ? new DateTime(lo, DateTimeKind.Utc) : end - _options.DefaultLookback;
        // The history read applies the Timestamp window itself, so only the other predicates are
        // left for the caller.
        var residual = TimestampBounds.StripTimestampComparisons(request.Pushdown);
        // A lower bound later than the end, e.g. one in the future while the end defaults to now,
        // gives an empty result without calling the server.
        if (start > end)
            return new ConnectorRangeResponse(BuildRows(Array.Empty<OpcUaSample>()), residual);

        try
        {
            // GetRange is synchronous, so it blocks on the connect and the history read, using the
            // host lifetime rather than the instance token.
            _client.ConnectAsync(_context.Lifetime).GetAwaiter().GetResult();
            var samples = _client.ReadHistoryAsync(nodeId, start, end, _context.Lifetime).GetAwaiter().GetResult();
            return new ConnectorRangeResponse(BuildRows(samples), residual);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OPC UA HistoryRead failed for '{Path}' window [{Start:O}, {End:O}]; returning empty + Timestamp-stripped residual.",
                request.BindingPath, start, end);
            // A failed read gives the same result shape as an empty window: no rows, the three
            // columns and the stripped residual.
            return new ConnectorRangeResponse(BuildRows(Array.Empty<OpcUaSample>()), residual);
        }
    }

    public void AttachSink(ISubscriptionSink sink)
    {
        lock (_lock)
        {
            _sink = sink;
        }
    }

    /// <summary>
    /// Read under the lock on each use, so background tasks see a sink attached after they started.
    /// </summary>
    private ISubscriptionSink? Sink()
    {
        lock (_lock)
        {
            return _sink;
        }
    }

    public IReadOnlyList<SubscriptionAck> Subscribe(IReadOnlyList<SubscriptionRequest> requests)
    {
        var catalog = Catalog();
        // One ack per request, in request order.
        var acks = new SubscriptionAck[requests.Count];
        var added = new List<(Guid Id, string NodeId)>();
        for (int i = 0; i < requests.Count; i++)
        {
            var req = requests[i];
            if (Sink() is null || _disposed)
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Faulted, PushdownResidual.Empty,
                    "OPC UA datasource: subscription sink has not been attached to this plugin instance.");
                continue;
            }
            if (!catalog.TryGetValue(req.BindingPath, out var nodeId))
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty,
                    $"OPC UA datasource: no variable is advertised at '{req.BindingPath}'.");
                continue;
            }

            // A repeated subscription id keeps its first node and is acknowledged Active again
            // without a second snapshot or monitored item.
            if (_subToNode.TryAdd(req.SubscriptionId, nodeId))
                added.Add((req.SubscriptionId, nodeId));
            // As in GetRange, the residual has Timestamp comparisons removed and keeps the other
            // predicates for the caller.
            acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Active,
                TimestampBounds.StripTimestampComparisons(req.Pushdown), null);
        }

        if (added.Count > 0)
            _ = Task.Run(() => StartLiveAsync(added, _cts.Token));
        return acks;
    }

    public void Unsubscribe(IReadOnlyList<Guid> subscriptionIds)
    {
        // Two removed ids on the same node add it twice; Distinct below collapses them.
        var removed = new List<string>();
        foreach (var id in subscriptionIds)
        {
            if (_subToNode.TryRemove(id, out var nodeId))
                removed.Add(nodeId);
        }

        // A node stays monitored while another subscription still reads it.
        var unused = removed.Distinct(StringComparer.Ordinal).Where(n => !_subToNode.Values.Contains(n, StringComparer.Ordinal)).ToList();
        // When disconnected, no removal is sent, but the mapping entries are already gone, so
        // OnValueChanged no longer delivers changes for those nodes.
        if (unused.Count > 0 && _client.IsConnected)
            _ = Task.Run(async () =>
            {
                // Errors are logged; cancellation is not caught and ends the discarded task.
                try { await _client.RemoveMonitoredItemsAsync(unused, _cts.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogWarning(ex, "OPC UA instance '{Id}': could not remove monitored items.", Id);
                }
            });
    }

    /// <summary>Sends each new subscription its current value as the snapshot, then monitors its node.</summary>
    private async Task StartLiveAsync(IReadOnlyList<(Guid Id, string NodeId)> added, CancellationToken ct)
    {
        try
        {
            await _client.ConnectAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "OPC UA instance '{Id}': could not connect for the live subscription.", Id);
            // A connect failure faults every subscription in this batch, and no snapshot is read
            // and no monitored item is added.
            foreach (var (id, _) in added)
                Sink()?.OnStatus(id, SubscriptionStatus.Faulted, PluginFailure.Describe(ex));
            return;
        }

        // Snapshots are read one node at a time in batch order; a failure faults only that
        // subscription, and its node is still in the monitored items added below.
        foreach (var (id, nodeId) in added)
        {
            try
            {
                var current = await _client.ReadCurrentAsync(nodeId, ct).ConfigureAwait(false);
                var sink = Sink();
                // A null current value gives a snapshot with zero rows; the snapshot is stamped
                // with the local receive time, not the sample's timestamp.
                sink?.OnRows(id, BuildRows(current is null ? Array.Empty<OpcUaSample>() : new[] { current }), EmitKind.Snapshot, DateTime.UtcNow.Ticks);
                sink?.OnStatus(id, SubscriptionStatus.SnapshotComplete, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "OPC UA snapshot for '{Node}' failed.", nodeId);
                Sink()?.OnStatus(id, SubscriptionStatus.Faulted, PluginFailure.Describe(ex));
            }
        }

        try
        {
            // Node ids are deduplicated, so two subscriptions on one node in a batch ask for one
            // monitored item.
            await _client.AddMonitoredItemsAsync(added.Select(a => a.NodeId).Distinct(StringComparer.Ordinal).ToList(), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "OPC UA instance '{Id}': could not add the monitored items.", Id);
            // This faults every subscription in the batch, including those whose snapshot was
            // already sent.
            foreach (var (id, _) in added)
                Sink()?.OnStatus(id, SubscriptionStatus.Faulted, PluginFailure.Describe(ex));
        }
    }

    /// <summary>Fans a data change out to the subscriptions of its node.</summary>
    private void OnValueChanged(OpcUaSample sample)
    {
        var sink = Sink();
        if (sink is null)
            return;
        // The rows are built once and shared by every subscription on the node, stamped with the
        // sample's own timestamp.
        var rows = BuildRows(new[] { sample });
        // Each change scans the whole mapping; a node with no subscription left produces no emit.
        foreach (var (id, nodeId) in _subToNode)
        {
            if (string.Equals(nodeId, sample.NodeId, StringComparison.Ordinal))
                sink.OnRows(id, rows, EmitKind.Update, sample.TimestampUtc.Ticks);
        }
    }

    // ----- Rows -----

    /// <summary>Timestamp, Value (double when every value is numeric, else text) and Quality (the OPC quality byte).</summary>
    internal static CompoundRowSet BuildRows(IReadOnlyList<OpcUaSample> samples)
    {
        // Rows are sorted by timestamp; OrderBy is stable, so equal timestamps keep their input
        // order.
        var ordered = samples.OrderBy(s => s.TimestampUtc).ToList();
        var nulls = ordered.Select(s => s.Value is null).ToArray();
        var anyNull = nulls.Any(n => n);
        // A null mask is passed only when some value is null. Values 1, null and 2.5 give a Double
        // column of 1, 0 and 2.5 with mask false, true, false; values 1 and "on" give a String
        // column of "1" and "on"; decimal and bool are not listed, so they go to text; an empty
        // list gives a Double column.
        Column value = ordered.All(s => s.Value is null or sbyte or byte or short or ushort or int or uint or long or ulong or float or double)
            ? new DoubleColumn("Value", anyNull ? nulls : null!, ordered.Select(s => s.Value is null ? 0d : Convert.ToDouble(s.Value, CultureInfo.InvariantCulture)).ToArray())
            : new StringColumn("Value", anyNull ? nulls : null!, ordered.Select(s => Convert.ToString(s.Value, CultureInfo.InvariantCulture) ?? "").ToArray());
        // Timestamp and Quality carry no null mask; Quality is the status code mapped to the
        // classic quality byte.
        return new CompoundRowSet(ordered.Count, new Column[]
        {
            new DateTimeColumn("Timestamp", null!, ordered.Select(s => s.TimestampUtc.Ticks).ToArray()),
            value,
            new IntColumn("Quality", null!, ordered.Select(s => OpcUaQuality.MapToOpcByte(s.StatusCode)).ToArray()),
        });
    }

    // ----- Test and connection -----

    /// <summary>A state read: the session is up, is being re-established after a failed keep-alive, or could not be opened.</summary>
    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken) => Task.FromResult(
        _client.IsConnected && !_client.IsReconnecting ? PluginConnectionResult.Connected
        : _client.IsReconnecting ? PluginConnectionResult.Unreachable($"Lost the OPC UA session to {_options.Url}; reconnecting.")
        : _connectFailure is { } failure ? PluginConnectionResult.Unreachable($"Cannot reach OPC UA server {_options.Url}: {failure}")
        : PluginConnectionResult.Connecting());

    /// <summary>Connects (certificate check, endpoint, session) and browses the variable catalog.</summary>
    public async Task<PluginTestResult> TestAsync(CancellationToken cancellationToken)
    {
        // Times both the connect and the browse; the elapsed time is reported on pass and on fail.
        var sw = Stopwatch.StartNew();
        try
        {
            await _client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            // The test browses on its own and leaves _catalog untouched.
            var variables = await _client.BrowseVariablesAsync(_options.BrowseDepth, cancellationToken).ConfigureAwait(false);
            sw.Stop();
            return PluginTestResult.Passed(
                $"OPC UA session established with {_options.Url}; {variables.Count} variable(s) within browse depth {_options.BrowseDepth}.",
                sw.Elapsed,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["url"] = _options.Url,
                    ["variables"] = variables.Count.ToString(CultureInfo.InvariantCulture),
                });
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of being reported as a failed test.
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            // The failure is attributed to the Url setting.
            return PluginTestResult.Failed($"OPC UA probe failed: {PluginFailure.Describe(ex)}", sw.Elapsed,
                new[] { new PluginTestError("Session established", ex.GetType().Name + ": " + ex.Message, nameof(OpcUaOptions.Url)) });
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (_disposed)
            return;
        _disposed = true;
        // Cancelled before awaiting the catalog task so its retry loop exits instead of waiting
        // out the delay.
        _cts.Cancel();
        _client.ValueChanged -= OnValueChanged;
        if (_catalogTask is not null)
        {
            // Whatever the loop ended with is swallowed so that disposal always reaches the
            // client.
            try { await _catalogTask.ConfigureAwait(false); }
            catch (Exception) { }
        }
        _cts.Dispose();
        // The client is disposed last, after the event handler is removed and the catalog loop has
        // finished.
        await _client.DisposeAsync().ConfigureAwait(false);
    }
}
