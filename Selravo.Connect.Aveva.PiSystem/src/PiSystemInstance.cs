/*
 * Exposes one PI Web API connection as a datasource. Catalog paths list the PI Points that match a
 * name filter, and per-point template paths return recorded values or a live stream. Options and
 * catalog are replaced together under one lock, and each entry point reads them as a pair through
 * Snapshot, so one call never mixes options with a catalog built from other options. Range reads
 * and previews call the client directly. Subscribe starts one background polling loop per new
 * subscription id, which is cancelled through a linked token and registered with a heartbeat
 * scheduler that pushes watermarks to the attached sink. AttachSink has to be called before
 * Subscribe, or every request is acked as Faulted.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// One PI System connection through PI Web API. Every configured topic is a catalog path
/// <c>{Id}/{Topic}</c> answering the PI Points of its name filter, and every filter a per-point
/// template <c>{Id}/{NameFilter}/[Tag:path]</c> whose tail is the point's path. Range reads are
/// recorded values over the pushdown's Timestamp bounds; live subscriptions register for stream
/// updates and poll them, re-registering and back-filling from recorded values when PI has let the
/// marker expire.
/// </summary>
internal sealed class PiSystemInstance : IConnectorPlugin, IDatasource, IConnectablePlugin
{
    /// <summary>
    /// Preview row cap: catalog previews keep the first 50 points, and tag previews keep the last
    /// 50 values, which is the newest end of the window.
    /// </summary>
    private const int PreviewRowCap = 50;

    private readonly IConnectorPluginContext _context;
    private readonly ILogger<PiSystemInstance> _log;
    private readonly IDisposable _configSubscription;
    private readonly ConnectorHeartbeatScheduler _heartbeat;
    /// <summary>
    /// Guards _opts, _catalog and _sink. Readers copy them out through Snapshot or SinkSnapshot, so
    /// the lock is never held across a network call.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Maps each subscription id to its loop's cancellation source. An id already present here
    /// makes a repeated Subscribe ack Active without starting a second loop.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _subscriptions = new();

    private PiSystemOptions _opts;
    private readonly IPiWebApiClient _client;
    private PiSystemCatalogResult _catalog;
    private ISubscriptionSink? _sink;
    /// <summary>
    /// Volatile so that Subscribe, the config callback and DisposeAsync see the flag across threads
    /// without taking the lock.
    /// </summary>
    private volatile bool _disposed;

    public PiSystemInstance(IConnectorPluginContext context, PiSystemOptions opts, IPiWebApiClient client, ILogger<PiSystemInstance> log)
    {
        _context = context;
        _log = log;
        _opts = opts;
        _client = client;
        // Built here from the constructor's options, and rebuilt by OnConfigChanged.
        _catalog = PiSystemCatalog.Build(context.Id, opts, log);
        // The scheduler calls PushWatermark for each subscription registered in Subscribe.
        _heartbeat = new ConnectorHeartbeatScheduler(PushWatermark);
        // The returned handle is disposed in DisposeAsync, which stops further change callbacks.
        _configSubscription = context.OnConfigChange(OnConfigChanged);
    }

    public string Id => _context.Id;

    public IDatasource Datasource => this;

    public event Action<IConnectorPlugin>? DescriptorsChanged;

    /// <summary>
    /// Nothing runs up front: polling loops start per subscription.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private (PiSystemOptions Opts, PiSystemCatalogResult Catalog) Snapshot()
    {
        lock (_stateLock)
        {
            return (_opts, _catalog);
        }
    }

    /// <summary>
    /// A topic edit rebuilds the catalog; connection and authentication changes reach the
    /// client when the host recreates the instance.
    /// </summary>
    private void OnConfigChanged(IConfiguration section)
    {
        // A change can still arrive after disposal, and it is then ignored.
        if (_disposed)
            return;
        try
        {
            var opts = PluginSettings.BindSettings<PiSystemOptions>(section);
            // Options and catalog are assigned inside one lock, so Snapshot cannot read new
            // options paired with the old catalog.
            lock (_stateLock)
            {
                _opts = opts;
                _catalog = PiSystemCatalog.Build(Id, opts, _log);
            }
            // Raised after the lock is released, and only when both binding and rebuild succeeded.
            DescriptorsChanged?.Invoke(this);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "PI instance '{Id}': the changed settings do not bind; keeping the previous ones.", Id);
        }
    }

    // ----- IDatasource -----

    public IReadOnlyList<DatasourceDescriptor> Describe()
    {
        var catalog = Snapshot().Catalog;
        // A catalog with neither binding paths nor templates advertises no descriptor at all,
        // rather than an empty one.
        if (catalog.BindingPaths.Count == 0 && catalog.WireTemplates.Count == 0)
            return Array.Empty<DatasourceDescriptor>();
        return new[]
        {
            new DatasourceDescriptor("pi:" + Id, Array.Empty<ParameterDescriptor>(),
                catalog.BindingPaths.ToArray(), catalog.WireTemplates.ToArray(), Alias: _context.Alias),
        };
    }

    public ConnectorRangeResponse GetRange(ConnectorRangeRequest request)
    {
        var (opts, catalog) = Snapshot();
        // Topic paths are checked first. Any other path is then tried against the per-point
        // templates.
        if (catalog.Resolutions.TryGetValue(request.BindingPath, out var resolution))
        {
            // A limit of 0 is answered without calling PI, and the whole pushdown is handed back
            // as residual.
            if (request.Pushdown.Limit is 0)
                return new ConnectorRangeResponse(PiSystemRowset.EmptySchema(), PushdownResidual.From(request.Pushdown));
            try
            {
                // Blocks on the async call because GetRange is synchronous. It uses the instance
                // lifetime token, since the request carries none.
                var tags = _client.BrowsePointsAsync(resolution.NameFilter, _context.Lifetime).GetAwaiter().GetResult();
                // The point list is not filtered here, so the full pushdown stays residual for the
                // caller to apply.
                return new ConnectorRangeResponse(PiSystemRowset.BuildCatalogRowset(tags), PushdownResidual.From(request.Pushdown));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "PI BrowsePoints failed for instance '{Id}' topic '{Topic}'; returning empty rowset + full residual.",
                    Id, resolution.TopicName);
                return new ConnectorRangeResponse(PiSystemRowset.EmptySchema(), PushdownResidual.From(request.Pushdown));
            }
        }

        // A path that matches neither a topic nor a template gets a zero-row, zero-column rowset.
        if (!TryMatchTag(catalog, request.BindingPath, out var path))
            return new ConnectorRangeResponse(new CompoundRowSet(0, Array.Empty<Column>()), PushdownResidual.From(request.Pushdown));

        // Bounds come back as ticks, with long.MinValue and long.MaxValue meaning unbounded. A
        // missing upper bound means now, and a missing lower bound means one lookback before the
        // end. For example, with no bounds, a 1 h lookback and a current time of 12:00, the window
        // is 11:00 to 12:00.
        var (lo, hi) = TimestampBounds.Extract(request.Pushdown.Predicate);
        var end = hi < long.MaxValue ? new DateTime(hi, DateTimeKind.Utc) : DateTime.UtcNow;
        var start = lo > long.MinValue ? new DateTime(lo, DateTimeKind.Utc) : end - opts.DefaultLookback;
        // The Timestamp comparisons are already applied by the window, so only the rest of the
        // pushdown goes back as residual.
        var residual = TimestampBounds.StripTimestampComparisons(request.Pushdown);
        // Reached when the lower bound lies after the upper one, or after now when there is no
        // upper bound.
        if (start > end)
            return new ConnectorRangeResponse(PiSystemRowset.EmptyTvqSchema(), residual);

        try
        {
            // On failure the caller still gets the stripped residual with an empty TVQ schema, as
            // it would for an empty window.
            var tvqs = _client.GetRecordedAsync(path, start, end, _context.Lifetime).GetAwaiter().GetResult();
            return new ConnectorRangeResponse(PiSystemRowset.BuildTvqRowset(tvqs), residual);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "PI GetRecorded failed for '{Path}' window [{Start:O}, {End:O}]; returning empty + Timestamp-stripped residual.",
                path, start, end);
            return new ConnectorRangeResponse(PiSystemRowset.EmptyTvqSchema(), residual);
        }
    }

    /// <summary>
    /// The first template that matches wins, so the order of catalog.Templates decides overlapping
    /// matches. path receives the matched tail.
    /// </summary>
    private static bool TryMatchTag(PiSystemCatalogResult catalog, string bindingPath, out string path)
    {
        foreach (var template in catalog.Templates)
        {
            if (template.TryMatch(bindingPath, out path))
                return true;
        }
        path = string.Empty;
        return false;
    }

    public void AttachSink(ISubscriptionSink sink)
    {
        lock (_stateLock)
        {
            _sink = sink;
        }
    }

    private ISubscriptionSink? SinkSnapshot()
    {
        lock (_stateLock)
        {
            return _sink;
        }
    }

    /// <summary>
    /// Each ack is written at its request's index. Checks run in this order: sink attached and not
    /// disposed, not a topic path, matches a template.
    /// </summary>
    public IReadOnlyList<SubscriptionAck> Subscribe(IReadOnlyList<SubscriptionRequest> requests)
    {
        var (opts, catalog) = Snapshot();
        var acks = new SubscriptionAck[requests.Count];
        for (int i = 0; i < requests.Count; i++)
        {
            var req = requests[i];
            // Checked per request because the sink can be attached, or the instance disposed,
            // while the loop runs.
            if (SinkSnapshot() is null || _disposed)
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Faulted, PushdownResidual.Empty,
                    "PI datasource: subscription sink has not been attached to this plugin instance.");
                continue;
            }
            if (catalog.Resolutions.ContainsKey(req.BindingPath))
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty,
                    "PI datasource: catalog/topic paths do not support live subscriptions.");
                continue;
            }
            if (!TryMatchTag(catalog, req.BindingPath, out var path))
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty,
                    "PI datasource: only per-point template paths ({Id}/{NameFilter}/{Path}) support live subscriptions.");
                continue;
            }

            // The ack's residual is the pushdown without its Timestamp comparisons, and the caller
            // applies the rest.
            var residual = TimestampBounds.StripTimestampComparisons(req.Pushdown);
            if (!_subscriptions.ContainsKey(req.SubscriptionId))
            {
                // Linked to the instance lifetime, so host shutdown also stops the loop when
                // Unsubscribe is never called.
                var cts = CancellationTokenSource.CreateLinkedTokenSource(_context.Lifetime);
                _subscriptions[req.SubscriptionId] = cts;
                _heartbeat.Register(req.SubscriptionId, opts.HeartbeatInterval, opts.AllowedLatency);
                // Not awaited. StreamAsync catches its own failures and cancellation.
                _ = Task.Run(() => StreamAsync(req.SubscriptionId, path, cts.Token));
            }
            acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Active, residual, null, opts.AllowedLatency);
        }
        return acks;
    }

    /// <summary>
    /// Unknown ids are skipped. TryRemove makes sure each source is cancelled and disposed once.
    /// </summary>
    public void Unsubscribe(IReadOnlyList<Guid> subscriptionIds)
    {
        foreach (var id in subscriptionIds)
        {
            if (_subscriptions.TryRemove(id, out var cts))
            {
                _heartbeat.Unregister(id);
                // Cancelled before being disposed, so the running loop observes the token.
                cts.Cancel();
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Registers for stream updates first, so nothing recorded after the snapshot is missed, sends
    /// the default lookback as the snapshot, then polls the marker every heartbeat interval.
    /// </summary>
    private async Task StreamAsync(Guid subscriptionId, string path, CancellationToken ct)
    {
        // Options are captured once, so later config changes do not alter this loop's interval,
        // lookback or latency.
        var opts = Snapshot().Opts;
        string? marker = null;
        // Starts one lookback back, so the first recorded read covers the snapshot window.
        var lastSent = DateTime.UtcNow - opts.DefaultLookback;
        var snapshotSent = false;
        // The do-while runs the first pass at once; after that, one pass runs per tick.
        using var timer = new PeriodicTimer(opts.HeartbeatInterval);
        try
        {
            do
            {
                try
                {
                    IReadOnlyList<PiTvq> values;
                    EmitKind kind;
                    if (marker is null)
                    {
                        // First pass, or a marker PI let expire: register again and read the gap from recorded values.
                        marker = (await _client.RegisterStreamUpdatesAsync(path, ct).ConfigureAwait(false)).Marker;
                        var now = DateTime.UtcNow;
                        // Registration comes before this read, so values recorded after it arrive
                        // by polling. The read covers lastSent to now.
                        values = await _client.GetRecordedAsync(path, lastSent, now, ct).ConfigureAwait(false);
                        // After the snapshot, only values strictly later than lastSent pass,
                        // because the recorded read can return a value at lastSent that was
                        // already sent. For example, if lastSent is 10:00:05 and the reread
                        // returns 10:00:05 again, that value is dropped.
                        if (snapshotSent)
                            values = values.Where(v => Ticks(v) > lastSent.Ticks).ToList();
                        kind = snapshotSent ? EmitKind.Update : EmitKind.Snapshot;
                        // The next gap read starts here after a re-registration.
                        lastSent = now;
                    }
                    else
                    {
                        var page = await _client.PollStreamUpdatesAsync(marker, ct).ConfigureAwait(false);
                        marker = page.NextMarker;
                        values = page.Values;
                        kind = EmitKind.Update;
                    }

                    var sink = SinkSnapshot();
                    // The snapshot is emitted even when it is empty, so the consumer gets its
                    // initial state. Updates with no values are skipped.
                    if (sink is not null && (kind == EmitKind.Snapshot || values.Count > 0))
                    {
                        // The watermark passed is now minus AllowedLatency, in ticks.
                        sink.OnRows(subscriptionId, PiSystemRowset.BuildTvqRowset(values), kind, (DateTime.UtcNow - opts.AllowedLatency).Ticks);
                        _heartbeat.NotifyValueEmit(subscriptionId);
                        if (values.Count > 0)
                            lastSent = new DateTime(Math.Max(lastSent.Ticks, values.Max(Ticks)), DateTimeKind.Utc);
                    }
                    // SnapshotComplete is sent once, on the first pass that had a sink. If
                    // registration throws first, snapshotSent stays false and the next pass is
                    // emitted as the snapshot again.
                    if (!snapshotSent && sink is not null)
                    {
                        snapshotSent = true;
                        sink.OnStatus(subscriptionId, SubscriptionStatus.SnapshotComplete, null);
                    }
                }
                catch (PiMarkerExpiredException ex)
                {
                    _log.LogInformation("PI stream-updates marker for '{Path}' expired ({Reason}); re-registering.", path, ex.Message);
                    // With the marker cleared, the next pass registers again and back-fills from
                    // lastSent.
                    marker = null;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Other failures keep the current marker, and the loop retries on the next
                    // tick. Cancellation passes through to end the loop quietly.
                    _log.LogWarning(ex, "PI stream updates for '{Path}' (subscription {SubscriptionId}) failed; retrying next interval.", path, subscriptionId);
                }
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Timestamp text without a zone is read as UTC. Unparsable text yields 0.
    /// </summary>
    private static long Ticks(PiTvq tvq) =>
        DateTimeOffset.TryParse(tvq.Timestamp, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t.UtcTicks : 0;

    /// <summary>
    /// Called by the heartbeat scheduler. A throwing sink is logged so the exception does not reach
    /// the scheduler.
    /// </summary>
    private void PushWatermark(Guid subscriptionId, long watermarkT)
    {
        try
        {
            SinkSnapshot()?.OnWatermark(subscriptionId, watermarkT);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "PI sink.OnWatermark threw for {SubscriptionId}.", subscriptionId);
        }
    }

    // ----- Test, connection and preview -----

    public async Task<PluginTestResult> TestAsync(CancellationToken cancellationToken)
    {
        var opts = Snapshot().Opts;
        var sw = Stopwatch.StartNew();
        try
        {
            var info = await _client.GetServerInfoAsync(cancellationToken).ConfigureAwait(false);
            sw.Stop();
            return PluginTestResult.Passed($"PI Web API reachable at {opts.BaseUrl} (version {info.ProductVersion}).", sw.Elapsed,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["baseUrl"] = opts.BaseUrl,
                    ["version"] = info.ProductVersion,
                    ["auth"] = opts.AuthMode.ToString(),
                });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as a failed test.
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            // A definitive Failed result is categorised as Authentication. A definitive result
            // points at AuthMode as the field to check; any other points at BaseUrl.
            var result = HttpConnectionFailure.Classify(ex);
            return PluginTestResult.Failed($"PI Web API probe failed: {PluginFailure.Describe(ex)}", sw.Elapsed,
                result.State == PluginConnectionState.Failed && result.Definitive ? "Authentication" : "Connectivity",
                ex.GetType().Name + ": " + ex.Message,
                result.Definitive ? nameof(PiSystemOptions.AuthMode) : nameof(PiSystemOptions.BaseUrl));
        }
    }

    public async Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _client.GetServerInfoAsync(cancellationToken).ConfigureAwait(false);
            return PluginConnectionResult.Connected;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown. A cancellation from the client's
            // timeout falls through to classification.
            throw;
        }
        catch (Exception ex)
        {
            return HttpConnectionFailure.Classify(ex);
        }
    }

    public async Task<ConnectorPreviewResult> PreviewAsync(string bindingPath, CancellationToken cancellationToken)
    {
        var (opts, catalog) = Snapshot();
        var sw = Stopwatch.StartNew();
        try
        {
            if (catalog.Resolutions.TryGetValue(bindingPath, out var resolution))
            {
                // Returns the total match count, though at most PreviewRowCap rows.
                var tags = await _client.BrowsePointsAsync(resolution.NameFilter, cancellationToken).ConfigureAwait(false);
                sw.Stop();
                return new ConnectorPreviewResult(true, $"{tags.Count} point(s) match '{resolution.NameFilter}'.",
                    new[] { "name", "path", "description", "engineeringUnits" },
                    tags.Take(PreviewRowCap).Select(t => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
                    {
                        ["name"] = t.Name,
                        ["path"] = t.Path,
                        ["description"] = t.Description,
                        ["engineeringUnits"] = t.EngineeringUnits,
                    }).ToArray(),
                    sw.Elapsed);
            }

            if (TryMatchTag(catalog, bindingPath, out var path))
            {
                var end = DateTime.UtcNow;
                // A tag preview reads the last DefaultLookback up to now.
                var tvqs = await _client.GetRecordedAsync(path, end - opts.DefaultLookback, end, cancellationToken).ConfigureAwait(false);
                sw.Stop();
                return new ConnectorPreviewResult(true, $"{tvqs.Count} recorded value(s) for '{path}' in the last {opts.DefaultLookback}.",
                    new[] { "Timestamp", "Value", "Good" },
                    tvqs.TakeLast(PreviewRowCap).Select(v => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
                    {
                        // Digital states are shown by their name rather than as the state object.
                        ["Timestamp"] = v.Timestamp,
                        ["Value"] = v.Value is PiDigitalState d ? d.Name : v.Value,
                        ["Good"] = v.Good,
                    }).ToArray(),
                    sw.Elapsed);
            }

            // The path is neither a topic nor a template match.
            sw.Stop();
            return new ConnectorPreviewResult(false, $"Binding path '{bindingPath}' is not advertised by this connector.",
                Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, object?>>(), sw.Elapsed);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new ConnectorPreviewResult(false, "PI System preview failed: " + PluginFailure.Describe(ex),
                Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, object?>>(), sw.Elapsed);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal runs only once. It stops config callbacks, cancels every loop, then disposes
        // the heartbeat and finally the client, which this instance owns.
        if (_disposed)
            return;
        _disposed = true;
        _configSubscription.Dispose();
        Unsubscribe(_subscriptions.Keys.ToArray());
        await _heartbeat.DisposeAsync().ConfigureAwait(false);
        await _client.DisposeAsync().ConfigureAwait(false);
    }
}
