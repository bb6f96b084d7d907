using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Aveva.Historian;

/// <summary>
/// One AVEVA Historian connection. Every configured topic is a catalog path
/// <c>{Id}/{Topic}</c> answering the tag list of its filter, and every filter a per-tag
/// template <c>{Id}/{Filter}/[Tag:path]</c> answering the tag's history. Range reads take the
/// Timestamp bounds of the pushdown and hand the rest back as residual; live subscriptions poll
/// History over <c>(previous asOf, now - safety lag]</c>.
/// </summary>
internal sealed class AvevaHistorianInstance : IConnectorPlugin, IDatasource, IConnectablePlugin
{
    /// <summary>How many rows a preview shows.</summary>
    private const int PreviewRowCap = 50;

    private readonly IConnectorPluginContext _context;
    private readonly ILogger<AvevaHistorianInstance> _log;
    private readonly Func<AvevaHistorianOptions, IAvevaHistorianClient> _clientFactory;
    private readonly IDisposable _configSubscription;
    private readonly ConnectorHeartbeatScheduler _heartbeat;
    /// <summary>
    /// Guards _opts, _client, _catalog and _sink; the first three are swapped together, so a
    /// Snapshot never pairs one options set with another set's client or catalog.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _subscriptions = new();

    private AvevaHistorianOptions _opts;
    private IAvevaHistorianClient _client;
    private AvevaCatalogResult _catalog;
    private ISubscriptionSink? _sink;
    private volatile bool _disposed;

    /// <summary>
    /// Every options set gets its own AvevaSqlClient.
    /// </summary>
    public AvevaHistorianInstance(IConnectorPluginContext context, AvevaHistorianOptions opts, ILogger<AvevaHistorianInstance> log)
        : this(context, opts, log, o => new AvevaSqlClient(o))
    {
    }

    /// <summary>Test seam: the client is built by the given factory for every options set.</summary>
    internal AvevaHistorianInstance(
        IConnectorPluginContext context,
        AvevaHistorianOptions opts,
        ILogger<AvevaHistorianInstance> log,
        Func<AvevaHistorianOptions, IAvevaHistorianClient> clientFactory)
    {
        _context = context;
        _log = log;
        _clientFactory = clientFactory;
        _opts = opts;
        _client = clientFactory(opts);
        _catalog = AvevaCatalog.Build(context.Id, opts, log);
        _heartbeat = new ConnectorHeartbeatScheduler(PushWatermark);
        // Subscribed last, so every field OnConfigChanged touches is already assigned when it
        // first runs.
        _configSubscription = context.OnConfigChange(OnConfigChanged);
    }

    public string Id => _context.Id;

    public IDatasource Datasource => this;

    public event Action<IConnectorPlugin>? DescriptorsChanged;

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private (AvevaHistorianOptions Opts, IAvevaHistorianClient Client, AvevaCatalogResult Catalog) Snapshot()
    {
        lock (_stateLock)
        {
            return (_opts, _client, _catalog);
        }
    }

    /// <summary>
    /// A settings change rebuilds options, client and catalog together; if binding fails, all three
    /// stay as they were. Running polls keep the interval, lag and lookback they started with and
    /// only pick up the new client.
    /// </summary>
    private void OnConfigChanged(IConfiguration section)
    {
        if (_disposed)
            return;

        AvevaHistorianOptions opts;
        try
        {
            opts = PluginSettings.BindSettings<AvevaHistorianOptions>(section);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AVEVA instance '{Id}': the changed settings do not bind; keeping the previous ones.", Id);
            return;
        }

        IAvevaHistorianClient previous;
        lock (_stateLock)
        {
            previous = _client;
            _opts = opts;
            _client = _clientFactory(opts);
            _catalog = AvevaCatalog.Build(Id, opts, _log);
        }

        // Disposed outside the lock and not awaited, so the callback does not wait on the old
        // client.
        _ = previous.DisposeAsync().AsTask();
        // Raised outside the lock, after Describe can already see the new catalog.
        DescriptorsChanged?.Invoke(this);
    }

    // ----- IDatasource -----

    public IReadOnlyList<DatasourceDescriptor> Describe()
    {
        var catalog = Snapshot().Catalog;
        // With no topics and no templates the instance advertises no descriptor at all rather than
        // an empty one.
        if (catalog.BindingPaths.Count == 0 && catalog.WireTemplates.Count == 0)
            return Array.Empty<DatasourceDescriptor>();
        return new[]
        {
            new DatasourceDescriptor("aveva:" + Id, Array.Empty<ParameterDescriptor>(),
                catalog.BindingPaths.ToArray(), catalog.WireTemplates.ToArray(), Alias: _context.Alias),
        };
    }

    /// <summary>
    /// Blocks the calling thread; reads are cancelled only through the instance lifetime.
    /// </summary>
    public ConnectorRangeResponse GetRange(ConnectorRangeRequest request)
    {
        var (opts, client, catalog) = Snapshot();

        // A catalog path is served as the tag list of its filter.
        if (catalog.Resolutions.TryGetValue(request.BindingPath, out var resolution))
        {
            // A zero limit is answered without contacting the server: empty schema, whole pushdown
            // left as residual.
            if (request.Pushdown.Limit is 0)
                return new ConnectorRangeResponse(AvevaRowset.EmptySchema(), PushdownResidual.From(request.Pushdown));
            try
            {
                var tags = client.BrowseTagsAsync(resolution.TagFilter, _context.Lifetime).GetAwaiter().GetResult();
                // The tag list applies none of the pushdown, so all of it goes back as residual.
                return new ConnectorRangeResponse(AvevaRowset.BuildCatalogRowset(tags), PushdownResidual.From(request.Pushdown));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "AVEVA BrowseTags failed for instance '{Id}' topic '{Topic}'; returning empty rowset + full residual.",
                    Id, resolution.TopicName);
                return new ConnectorRangeResponse(AvevaRowset.EmptySchema(), PushdownResidual.From(request.Pushdown));
            }
        }

        // An unknown path gets a rowset with no columns and the whole pushdown as residual.
        if (!TryMatchTag(catalog, request.BindingPath, out var tag))
            return new ConnectorRangeResponse(new CompoundRowSet(0, Array.Empty<Column>()), PushdownResidual.From(request.Pushdown));

        var (startUtc, endUtc) = Window(request.Pushdown, opts.DefaultLookback);
        // The window consumes the Timestamp comparisons; this stripped residual is returned even
        // when the window is empty or the read fails.
        var residual = TimestampBounds.StripTimestampComparisons(request.Pushdown);
        // Crossed bounds, say a lower one of 12:00 against an upper one of 11:00, give an empty
        // rowset without a server call.
        if (startUtc > endUtc)
            return new ConnectorRangeResponse(new CompoundRowSet(0, Array.Empty<Column>()), residual);

        try
        {
            // History is read over (after, asOf]; one tick before the start keeps the start itself.
            var tvqs = client.GetHistoryAsync(tag, startUtc.AddTicks(-1), endUtc, _context.Lifetime).GetAwaiter().GetResult();
            return new ConnectorRangeResponse(AvevaRowset.BuildTvqRowset(tvqs), residual);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AVEVA GetHistory failed for tag '{Tag}' window [{Start:O}, {End:O}]; returning empty + Timestamp-stripped residual.",
                tag, startUtc, endUtc);
            return new ConnectorRangeResponse(new CompoundRowSet(0, Array.Empty<Column>()), residual);
        }
    }

    /// <summary>
    /// Both bounds present: them; only a lower one: up to now; only an upper one: the default
    /// lookback before it; none: the default lookback before now.
    /// </summary>
    private static (DateTime Start, DateTime End) Window(PushdownRequest pushdown, TimeSpan lookback)
    {
        // Bounds are ticks, with long.MinValue and long.MaxValue meaning no bound. With only an
        // upper bound of 12:00 and a one-hour lookback the window is 11:00 to 12:00.
        var (lo, hi) = TimestampBounds.Extract(pushdown.Predicate);
        bool hasLo = lo > long.MinValue;
        bool hasHi = hi < long.MaxValue;
        var end = hasHi ? new DateTime(hi, DateTimeKind.Utc) : DateTime.UtcNow;
        var start = hasLo ? new DateTime(lo, DateTimeKind.Utc) : end - lookback;
        return (start, end);
    }

    private static bool TryMatchTag(AvevaCatalogResult catalog, string bindingPath, out string tag)
    {
        // Templates are ordered longest filter first, so the most specific filter wins.
        foreach (var template in catalog.Templates)
        {
            if (template.TryMatch(bindingPath, out tag))
                return true;
        }

        // The out value means nothing when false is returned.
        tag = string.Empty;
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

    public IReadOnlyList<SubscriptionAck> Subscribe(IReadOnlyList<SubscriptionRequest> requests)
    {
        var (opts, _, catalog) = Snapshot();
        // Without a configured lag it is twice the poll interval: a 5 s interval gives 10 s. The
        // same lag goes to the ack and the heartbeat.
        var safetyLag = opts.SafetyLag ?? opts.PollInterval * 2;
        var acks = new SubscriptionAck[requests.Count];
        for (int i = 0; i < requests.Count; i++)
        {
            var req = requests[i];
            // Checked for each request, so every request in a batch that arrives after dispose is
            // faulted.
            if (SinkSnapshot() is null || _disposed)
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Faulted, PushdownResidual.Empty,
                    "AVEVA datasource: subscription sink has not been attached to this plugin instance.");
                continue;
            }

            if (catalog.Resolutions.ContainsKey(req.BindingPath))
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty,
                    "AVEVA datasource: catalog/topic paths do not support live subscriptions.");
                continue;
            }

            if (!TryMatchTag(catalog, req.BindingPath, out var tag))
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty,
                    "AVEVA datasource: only per-tag template paths ({Id}/{TagFilter}/{Tag}) support live subscriptions.");
                continue;
            }

            var residual = TimestampBounds.StripTimestampComparisons(req.Pushdown);
            // A repeated id is acknowledged again without starting a second poller.
            if (_subscriptions.ContainsKey(req.SubscriptionId))
            {
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Active, residual, null, safetyLag);
                continue;
            }

            // Linked to the instance lifetime, so shutting the context down stops every poller,
            // not only Unsubscribe.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_context.Lifetime);
            // Stored before the poller starts, so an Unsubscribe right after the ack finds and
            // cancels it.
            _subscriptions[req.SubscriptionId] = cts;
            _heartbeat.Register(req.SubscriptionId, opts.PollInterval, safetyLag);
            acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Active, residual, null, safetyLag);
            // Not awaited; the loop ends only through cancellation.
            _ = Task.Run(() => PollAsync(req.SubscriptionId, tag, cts.Token));
        }

        return acks;
    }

    public void Unsubscribe(IReadOnlyList<Guid> subscriptionIds)
    {
        foreach (var id in subscriptionIds)
        {
            // Unknown or already removed ids are ignored.
            if (_subscriptions.TryRemove(id, out var cts))
            {
                _heartbeat.Unregister(id);
                cts.Cancel();
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// The snapshot covers the default lookback up to now minus the safety lag; each later poll
    /// reads the rows recorded after the previous asOf, so no row is sent twice.
    /// </summary>
    private async Task PollAsync(Guid subscriptionId, string tag, CancellationToken ct)
    {
        // Options are read once, so a later change of interval, lag or lookback reaches only new
        // subscriptions. With a 10 s lag and a one-hour lookback, a start at 12:00:00 first reads
        // (10:59:50, 11:59:50].
        var (opts, _, _) = Snapshot();
        var safetyLag = opts.SafetyLag ?? opts.PollInterval * 2;
        var asOf = DateTime.UtcNow - safetyLag;
        var after = asOf - opts.DefaultLookback;
        var snapshotSent = false;
        using var timer = new PeriodicTimer(opts.PollInterval);
        try
        {
            do
            {
                // Re-read every pass, so a settings change reaches the next poll.
                var client = Snapshot().Client;
                IReadOnlyList<AvevaTvq> tvqs;
                try
                {
                    tvqs = await client.GetHistoryAsync(tag, after, asOf, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogWarning(ex, "AVEVA poll for tag '{Tag}' (subscription {SubscriptionId}) failed; retrying next interval.", tag, subscriptionId);
                    // In a do-while, continue goes to the tick wait; after and asOf stay put, so
                    // the next pass reads the same window again.
                    continue;
                }

                var sink = SinkSnapshot();
                if (sink is null)
                    continue;
                // The first pass always emits, even with no rows, so the consumer receives a
                // snapshot; later passes emit only when rows came back.
                if (!snapshotSent || tvqs.Count > 0)
                {
                    // The watermark is asOf, the end of the window just read.
                    sink.OnRows(subscriptionId, AvevaRowset.BuildTvqRowset(tvqs), snapshotSent ? EmitKind.Update : EmitKind.Snapshot, asOf.Ticks);
                    _heartbeat.NotifyValueEmit(subscriptionId);
                }
                if (!snapshotSent)
                {
                    snapshotSent = true;
                    sink.OnStatus(subscriptionId, SubscriptionStatus.SnapshotComplete, null);
                }

                // Each window starts where the last emitted one ended, so windows neither overlap
                // nor leave gaps.
                after = asOf;
                asOf = DateTime.UtcNow - safetyLag;
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void PushWatermark(Guid subscriptionId, long watermarkT)
    {
        try
        {
            // Sink exceptions are logged here instead of reaching the heartbeat scheduler.
            SinkSnapshot()?.OnWatermark(subscriptionId, watermarkT);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "AVEVA sink.OnWatermark threw for {SubscriptionId}.", subscriptionId);
        }
    }

    // ----- Test, connection and preview -----

    /// <summary>
    /// Walks the probe chain - server, login, database, historian schema - and reports the first
    /// stage that did not hold.
    /// </summary>
    public async Task<PluginTestResult> TestAsync(CancellationToken cancellationToken)
    {
        // Every failure names the stage that did not hold and the setting to change.
        var (opts, client, _) = Snapshot();
        var sw = Stopwatch.StartNew();
        var diagnostics = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["server"] = opts.Server,
            ["database"] = opts.Database,
        };
        try
        {
            var result = await client.TestConnectAsync(cancellationToken).ConfigureAwait(false);
            sw.Stop();
            // Certificate rejection is checked before reachability, so it is reported as such
            // rather than as an unreachable server.
            if (result.CertificateRejected)
                return PluginTestResult.Failed("The SQL Server certificate was rejected.", sw.Elapsed, "Certificate trust",
                    result.FailureDetail ?? "The server's TLS certificate is not trusted.", nameof(AvevaHistorianOptions.TrustServerCertificate));
            if (!result.ServerReachable)
                return PluginTestResult.Failed($"SQL Server '{opts.Server}' could not be reached.", sw.Elapsed, "Server reachable",
                    result.FailureDetail ?? "No SQL Server answered at this address.", nameof(AvevaHistorianOptions.Server));
            if (!result.CredentialsValid)
                return PluginTestResult.Failed("The SQL Server login was refused.", sw.Elapsed, "Credentials",
                    "The username or password was not accepted.", nameof(AvevaHistorianOptions.Username));
            if (!result.DatabaseAccessible)
                return PluginTestResult.Failed($"Database '{opts.Database}' is not accessible.", sw.Elapsed, "Database accessible",
                    result.FailureDetail ?? "The database could not be opened.", nameof(AvevaHistorianOptions.Database));
            if (!result.IsHistorianRuntime)
                return PluginTestResult.Failed($"Database '{opts.Database}' is not an AVEVA Historian Runtime database.", sw.Elapsed, "Historian schema",
                    "The database has no dbo.Tag table.", nameof(AvevaHistorianOptions.Database));

            if (result.ServerVersion is { } version)
                diagnostics["serverVersion"] = version;
            return PluginTestResult.Passed($"AVEVA Historian reachable at {opts.Server} (database '{opts.Database}').", sw.Elapsed, diagnostics);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; any other exception becomes a failed result carrying the
            // server and database diagnostics.
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            return PluginTestResult.Failed($"AVEVA Historian probe failed: {ex.Message}", sw.Elapsed,
                new[] { new PluginTestError("Connectivity", ex.GetType().Name + ": " + ex.Message) }, diagnostics);
        }
    }

    public async Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
        var client = Snapshot().Client;
        try
        {
            var result = await client.TestConnectAsync(cancellationToken).ConfigureAwait(false);
            // A rejected certificate, or a reachable server refusing the login, counts as refused
            // rather than unreachable.
            if (result.CertificateRejected || (result.ServerReachable && !result.CredentialsValid))
                return PluginConnectionResult.Refused(result.FailureDetail ?? "The SQL Server login was refused.");
            if (!result.ServerReachable)
                return PluginConnectionResult.Unreachable(result.FailureDetail ?? "No SQL Server answered.");
            // A missing database or one without the Historian schema is refused too, since the
            // server did answer.
            if (!result.DatabaseAccessible || !result.IsHistorianRuntime)
                return PluginConnectionResult.Refused(result.FailureDetail ?? "The database is not an accessible AVEVA Historian Runtime.");
            return PluginConnectionResult.Connected;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates; an OperationCanceledException from
            // anywhere else is reported as unreachable.
            throw;
        }
        catch (Exception ex)
        {
            return PluginConnectionResult.Unreachable(PluginFailure.Describe(ex));
        }
    }

    /// <summary>
    /// A catalog path previews its tag list; a tag path the last points of the default lookback.
    /// </summary>
    public async Task<ConnectorPreviewResult> PreviewAsync(string? bindingPath, CancellationToken cancellationToken)
    {
        var (opts, client, catalog) = Snapshot();
        var sw = Stopwatch.StartNew();
        try
        {
            // A null path matches nothing and falls through to the not-advertised result.
            if (bindingPath is not null && catalog.Resolutions.TryGetValue(bindingPath, out var resolution))
            {
                var tags = await client.BrowseTagsAsync(resolution.TagFilter, cancellationToken).ConfigureAwait(false);
                sw.Stop();
                // The message counts every matching tag, while the rows stop at PreviewRowCap.
                return new ConnectorPreviewResult(true, $"{tags.Count} tag(s) match '{resolution.TagFilter}'.",
                    new[] { "name", "description", "unit" },
                    tags.Take(PreviewRowCap).Select(t => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
                    {
                        ["name"] = t.Name,
                        ["description"] = t.Description,
                        ["unit"] = t.Unit,
                    }).ToArray(),
                    sw.Elapsed);
            }

            if (bindingPath is not null && TryMatchTag(catalog, bindingPath, out var tag))
            {
                var end = DateTime.UtcNow;
                // The lower bound goes in as History's exclusive start with no tick taken off, so
                // a point exactly one lookback before now is left out.
                var tvqs = await client.GetHistoryAsync(tag, end - opts.DefaultLookback, end, cancellationToken).ConfigureAwait(false);
                sw.Stop();
                // TakeLast keeps the final PreviewRowCap points in the order the client returned
                // them.
                return new ConnectorPreviewResult(true, $"{tvqs.Count} point(s) for '{tag}' in the last {opts.DefaultLookback}.",
                    new[] { "Timestamp", "Value", "Quality" },
                    tvqs.TakeLast(PreviewRowCap).Select(p => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
                    {
                        ["Timestamp"] = p.TimestampUtc,
                        ["Value"] = p.Value,
                        ["Quality"] = (int)p.Quality,
                    }).ToArray(),
                    sw.Elapsed);
            }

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
            return new ConnectorPreviewResult(false, "AVEVA Historian preview failed: " + PluginFailure.Describe(ex),
                Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, object?>>(), sw.Elapsed);
        }
    }

    /// <summary>
    /// Config callbacks stop first so no new client gets built; pollers are cancelled before the
    /// heartbeat and the client are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;
        _configSubscription.Dispose();
        Unsubscribe(_subscriptions.Keys.ToArray());
        await _heartbeat.DisposeAsync().ConfigureAwait(false);
        // Only the current client is still open; each settings change disposed the one before it.
        await Snapshot().Client.DisposeAsync().ConfigureAwait(false);
    }
}
