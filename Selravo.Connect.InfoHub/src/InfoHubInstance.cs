/*
 * Exposes one InfoHub connection to the host as a datasource. A background loop builds the catalog
 * and swaps it in whole under a lock. Binding paths are then resolved against it in a fixed order:
 * exact catalog entry, Tag template, period template. Range reads turn the pushdown's timestamp
 * bounds into a read window and block on the async client. When a read fails, they return an empty
 * rowset of the target's schema. Each live subscription owns a linked cancellation source, a
 * heartbeat registration and a polling task. Rows, status and heartbeat watermarks all go through
 * the attached sink. Disposal cancels, unsubscribes, waits for the catalog loop, then disposes the
 * heartbeat and the client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Connect.InfoHub.Client;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.InfoHub
{
    /// <summary>
    /// One InfoHub connection. Every configured reference is a catalog path <c>{Id}/{Reference}</c>
    /// listing the Tags, Measures and event schemes rooted at its Folder, Metric or Event; under
    /// each root, <c>{Id}/{Kind}/{RootId}/[TagId:int]</c> reads a Tag's history and the period
    /// templates read Measure periods and event occurrences. The catalog is resolved from InfoHub in
    /// the background after start and resolved again until it succeeds. Live Tag subscriptions poll
    /// the values recorded after the previous watermark; live Measure and event subscriptions re-read
    /// the revision window and send it again whenever it changed.
    /// </summary>
    internal sealed class InfoHubInstance : IConnectorPlugin, IDatasource, IConnectablePlugin
    {
        /// <summary>
        /// Preview keeps at most this many rows, taken from the end of the rowset.
        /// </summary>
        private const int PreviewRowCap = 50;
        /// <summary>
        /// Wait between failed catalog builds; a cancellation during the wait ends the loop.
        /// </summary>
        private static readonly TimeSpan CatalogRetryDelay = TimeSpan.FromSeconds(10);

        private readonly IConnectorPluginContext _context;
        private readonly InfoHubOptions _opts;
        private readonly IInfoHubClient _client;
        private readonly ILogger _log;
        private readonly CancellationTokenSource _cts;
        private readonly ConnectorHeartbeatScheduler _heartbeat;
        /// <summary>
        /// Guards _catalog and _sink, which are written and read from different threads.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Maps each active subscription to the token source that stops its poll. Each source is
        /// linked to _cts, so disposal stops every poll.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _subscriptions = new();
        /// <summary>
        /// Starts empty, so Describe returns nothing and every path is unresolved until the first
        /// successful build.
        /// </summary>
        private InfoHubCatalogResult _catalog = InfoHubCatalogResult.Empty();
        private ISubscriptionSink? _sink;
        private Task? _catalogTask;
        /// <summary>
        /// Volatile so that Subscribe calls on other threads see a completed dispose.
        /// </summary>
        private volatile bool _disposed;

        public InfoHubInstance(IConnectorPluginContext context, InfoHubOptions opts, IInfoHubClient client, ILogger logger)
        {
            _context = context;
            _opts = opts;
            _client = client;
            _log = logger;
            // Linked to the host lifetime, so cancelling either one stops the catalog loop and
            // every poll.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(context.Lifetime);
            // The scheduler calls PushWatermark for registered subscriptions; Subscribe registers
            // and Unsubscribe unregisters.
            _heartbeat = new ConnectorHeartbeatScheduler(PushWatermark);
        }

        public string Id => _context.Id;

        public IDatasource Datasource => this;

        public event Action<IConnectorPlugin>? DescriptorsChanged;

        /// <summary>
        /// Defaults to twice the poll interval, so a 5 s poll gives a 10 s lag. Poll windows end
        /// this far behind the current time.
        /// </summary>
        private TimeSpan SafetyLag => _opts.SafetyLag ?? _opts.PollInterval * 2;

        /// <summary>
        /// Returns at once, so the catalog may still be empty when the first Describe or read
        /// arrives.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _catalogTask = Task.Run(() => ResolveCatalogAsync(_cts.Token));
            return Task.CompletedTask;
        }

        private async Task ResolveCatalogAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Built outside the lock; only the assignment is locked, so readers never wait
                    // on network calls.
                    var catalog = await InfoHubCatalog.BuildAsync(Id, _opts, _client, ct, _log).ConfigureAwait(false);
                    lock (_lock)
                    {
                        _catalog = catalog;
                    }
                    // Raised outside the lock and only after a successful build, so handlers can
                    // call Describe and see the new catalog.
                    DescriptorsChanged?.Invoke(this);
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Any failure other than this loop's own cancellation is logged, and the build
                    // is retried after the delay.
                    _log.LogWarning(ex, "InfoHub instance '{Id}': could not resolve its references; retrying in {Delay}.", Id, CatalogRetryDelay);
                }

                try { await Task.Delay(CatalogRetryDelay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }

        private InfoHubCatalogResult Catalog()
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
            // Nothing is advertised until the catalog has at least one path or template.
            if (catalog.BindingPaths.Count == 0 && catalog.WireTemplates.Count == 0)
                return Array.Empty<DatasourceDescriptor>();
            return new[]
            {
                new DatasourceDescriptor("infohub:" + Id, Array.Empty<ParameterDescriptor>(),
                    catalog.BindingPaths.ToArray(), catalog.WireTemplates.ToArray(), Alias: _context.Alias),
            };
        }

        /// <summary>What a binding path reads.</summary>
        private abstract record Target;
        /// <summary>
        /// An exact configured reference path; its rows are the catalog listing itself, not
        /// time-series data.
        /// </summary>
        private sealed record CatalogTarget(InfoHubCatalogResolution Resolution) : Target;
        /// <summary>
        /// A path matched by a Tag template; the Tag id comes from the path.
        /// </summary>
        private sealed record TagTarget(int TagId) : Target;
        /// <summary>
        /// A path matched by a period template. PrimaryId is the Measure or event scheme; for
        /// Measures, ContextId picks the calendar or event scope.
        /// </summary>
        private sealed record PeriodTarget(InfoHubPeriodTemplate Template, int PrimaryId, int ContextId) : Target;

        /// <summary>
        /// Exact catalog lookup comes first, then Tag templates, then period templates. The first
        /// match wins, and null means the path is not served.
        /// </summary>
        private static Target? Resolve(InfoHubCatalogResult catalog, string bindingPath)
        {
            if (catalog.Resolutions.TryGetValue(bindingPath, out var resolution))
                return new CatalogTarget(resolution);
            foreach (var template in catalog.Templates)
            {
                if (template.TryMatch(bindingPath, out var tagId))
                    return new TagTarget(tagId);
            }
            foreach (var template in catalog.PeriodTemplates)
            {
                if (template.TryMatch(bindingPath, out var primary, out var context))
                    return new PeriodTarget(template, primary, context);
            }
            return null;
        }

        public ConnectorRangeResponse GetRange(ConnectorRangeRequest request)
        {
            var target = Resolve(Catalog(), request.BindingPath);
            // An unknown path gives zero rows and no columns, leaving the whole pushdown as
            // residual.
            if (target is null)
                return new ConnectorRangeResponse(new CompoundRowSet(0, Array.Empty<Column>()), PushdownResidual.From(request.Pushdown));
            // Catalog rows are not filtered by time, so the full pushdown stays residual.
            if (target is CatalogTarget c)
                return new ConnectorRangeResponse(CatalogRows(c.Resolution), PushdownResidual.From(request.Pushdown));

            // Bounds are UTC ticks, with MinValue and MaxValue meaning unbounded. With only an
            // upper bound, the start is that bound minus DefaultLookback. With neither bound, the
            // window is [now − DefaultLookback, now].
            var (lo, hi) = TimestampBounds.Extract(request.Pushdown.Predicate);
            var end = hi < long.MaxValue ? new DateTimeOffset(hi, TimeSpan.Zero) : DateTimeOffset.UtcNow;
            var start = lo > long.MinValue ? new DateTimeOffset(lo, TimeSpan.Zero) : end - _opts.DefaultLookback;
            // Timestamp comparisons are removed because the read window already applies them; all
            // other predicates stay for the caller.
            var residual = TimestampBounds.StripTimestampComparisons(request.Pushdown);
            try
            {
                // An inverted window returns the empty schema without a request. Otherwise the
                // call blocks on the async read, cancelled by the plugin lifetime rather than the
                // request.
                var rows = start > end ? EmptyRows(target) : ReadAsync(target, start, end, _context.Lifetime).GetAwaiter().GetResult().Rows;
                return new ConnectorRangeResponse(rows, residual);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "InfoHub read failed for '{Path}' window [{Start:O}, {End:O}]; returning empty + Timestamp-stripped residual.",
                    request.BindingPath, start, end);
                // A failed read still returns the target's column schema, with the
                // timestamp-stripped residual.
                return new ConnectorRangeResponse(EmptyRows(target), residual);
            }
        }

        /// <summary>
        /// Tags and Measures go into one list; event schemes are passed separately.
        /// </summary>
        private static CompoundRowSet CatalogRows(InfoHubCatalogResolution resolution) =>
            InfoHubRowset.BuildCatalogRowset(resolution.Tags.Concat(resolution.Measures).ToList(), resolution.EventSchemes);

        /// <summary>
        /// The empty schema is picked per target kind, mirroring the builders ReadAsync uses for
        /// that kind.
        /// </summary>
        private static CompoundRowSet EmptyRows(Target target) => target switch
        {
            TagTarget => InfoHubRowset.EmptyTvqSchema(),
            PeriodTarget { Template.IsMeasure: true } => InfoHubPeriodRowset.EmptyMeasureSchema(),
            PeriodTarget => InfoHubPeriodRowset.EmptyEventSchema(),
            _ => InfoHubRowset.EmptySchema(),
        };

        /// <summary>Reads a Tag, Measure or event target over the window; the fingerprint identifies the values read.</summary>
        private async Task<(CompoundRowSet Rows, string Fingerprint, int Count)> ReadAsync(
            Target target, DateTimeOffset start, DateTimeOffset end, CancellationToken ct)
        {
            // The fingerprint is the JSON serialization of the raw records; PollAsync compares it
            // between reads to detect changes, and uses Count for Tags.
            switch (target)
            {
                case TagTarget tag:
                {
                    var values = await _client.GetTagDataAsync(tag.TagId, start, end, ct).ConfigureAwait(false);
                    return (InfoHubRowset.BuildTvqRowset(values), JsonSerializer.Serialize(values), values.Count);
                }
                case PeriodTarget { Template.IsMeasure: true } period:
                {
                    // MeasureScope turns ContextId into the calendar or event scope that picks the
                    // endpoint.
                    var values = await _client.GetMeasureDataAsync(period.PrimaryId, period.Template.MeasureScope(period.ContextId),
                        start, end, period.Template.DataOptions, ct).ConfigureAwait(false);
                    return (InfoHubPeriodRowset.BuildMeasureRowset(values), JsonSerializer.Serialize(values), values.Count);
                }
                case PeriodTarget period:
                {
                    var occurrences = await _client.GetEventOccurrencesAsync(period.PrimaryId, start, end, period.Template.DataOptions, ct)
                        .ConfigureAwait(false);
                    return (InfoHubPeriodRowset.BuildEventRowset(occurrences), JsonSerializer.Serialize(occurrences), occurrences.Count);
                }
                default:
                    // Only a CatalogTarget reaches this point; Subscribe rejects it, and GetRange
                    // and PreviewAsync handle it before reading.
                    throw new InvalidOperationException("Catalog paths are not read over a window.");
            }
        }

        /// <summary>
        /// Replaces any earlier sink. Polls fetch the sink on every round, so they switch to the
        /// new one.
        /// </summary>
        public void AttachSink(ISubscriptionSink sink)
        {
            lock (_lock)
            {
                _sink = sink;
            }
        }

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
            var acks = new SubscriptionAck[requests.Count];
            for (int i = 0; i < requests.Count; i++)
            {
                var req = requests[i];
                // Checked per request: with no sink, or after dispose, each request is acked as
                // Faulted.
                if (Sink() is null || _disposed)
                {
                    acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Faulted, PushdownResidual.Empty,
                        "InfoHub datasource: subscription sink has not been attached to this plugin instance.");
                    continue;
                }

                var target = Resolve(catalog, req.BindingPath);
                // Unknown and catalog paths cannot be polled.
                if (target is null or CatalogTarget)
                {
                    acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty,
                        "InfoHub datasource: only Tag, Measure and event paths support live subscriptions.");
                    continue;
                }

                // Tags poll at PollInterval; Measures and events poll at PeriodPollInterval.
                var interval = target is TagTarget ? _opts.PollInterval : _opts.PeriodPollInterval;
                // A repeated id does not start a second poll but is still acked as Active.
                if (!_subscriptions.ContainsKey(req.SubscriptionId))
                {
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    _subscriptions[req.SubscriptionId] = cts;
                    _heartbeat.Register(req.SubscriptionId, interval, SafetyLag);
                    // Fire-and-forget; PollAsync logs its own read failures and exits quietly on
                    // cancellation.
                    _ = Task.Run(() => PollAsync(req.SubscriptionId, target, interval, cts.Token));
                }
                // The ack carries the residual without timestamp comparisons, and SafetyLag as the
                // delay the subscriber should expect.
                acks[i] = new SubscriptionAck(req.SubscriptionId, SubscriptionStatus.Active,
                    TimestampBounds.StripTimestampComparisons(req.Pushdown), null, SafetyLag);
            }
            return acks;
        }

        public void Unsubscribe(IReadOnlyList<Guid> subscriptionIds)
        {
            foreach (var id in subscriptionIds)
            {
                // Unknown ids are ignored. The heartbeat is unregistered before the poll is
                // cancelled.
                if (_subscriptions.TryRemove(id, out var cts))
                {
                    _heartbeat.Unregister(id);
                    cts.Cancel();
                    cts.Dispose();
                }
            }
        }

        /// <summary>
        /// A Tag sends the default lookback as its snapshot, then the values after each previous
        /// asOf; a Measure or event re-reads the revision window each time and sends it again as a
        /// snapshot when anything in it changed.
        /// </summary>
        private async Task PollAsync(Guid subscriptionId, Target target, TimeSpan interval, CancellationToken ct)
        {
            var isTag = target is TagTarget;
            // The first window ends SafetyLag ago. A Tag with a 1 h lookback and a 10 s lag first
            // reads [now−1h10s, now−10s]; Measures and events look back PeriodRevisionWindow
            // instead.
            var asOf = DateTimeOffset.UtcNow - SafetyLag;
            var after = asOf - (isTag ? _opts.DefaultLookback : _opts.PeriodRevisionWindow);
            string? lastFingerprint = null;
            var snapshotSent = false;
            // The do-while reads once right away, then once per tick.
            using var timer = new PeriodicTimer(interval);
            try
            {
                do
                {
                    try
                    {
                        // After the snapshot, Tag reads start one tick past the previous asOf, so
                        // that instant is not read again.
                        var (rows, fingerprint, count) = await ReadAsync(target, isTag && snapshotSent ? after.AddTicks(1) : after, asOf, ct).ConfigureAwait(false);
                        var sink = Sink();
                        if (sink is not null)
                        {
                            // The first read is always sent, even when empty. After that, Tags
                            // send only when new values arrived, and Measures and events only when
                            // the fingerprint changed.
                            var send = !snapshotSent || (isTag ? count > 0 : fingerprint != lastFingerprint);
                            if (send)
                            {
                                // Later Tag rows are Updates. Measures and events resend the whole
                                // window, so they are always Snapshots. The rows are stamped with
                                // asOf.
                                sink.OnRows(subscriptionId, rows, isTag && snapshotSent ? EmitKind.Update : EmitKind.Snapshot, asOf.UtcTicks);
                                _heartbeat.NotifyValueEmit(subscriptionId);
                            }
                            // SnapshotComplete is sent once, right after the first read.
                            if (!snapshotSent)
                            {
                                snapshotSent = true;
                                sink.OnStatus(subscriptionId, SubscriptionStatus.SnapshotComplete, null);
                            }
                            lastFingerprint = fingerprint;
                        }

                        // The window moves only after a successful read, so a failed round retries
                        // the same window. Tags continue from the previous asOf, while Measures
                        // and events slide PeriodRevisionWindow back from the new asOf.
                        var now = DateTimeOffset.UtcNow - SafetyLag;
                        if (isTag)
                            after = asOf;
                        else
                            after = now - _opts.PeriodRevisionWindow;
                        asOf = now;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Cancellation is not caught here; it leaves the loop through the outer
                        // handler and ends the task.
                        _log.LogWarning(ex, "InfoHub poll for subscription {SubscriptionId} failed; retrying next interval.", subscriptionId);
                    }
                }
                while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Called by the heartbeat scheduler. Sink exceptions are logged so they never reach the
        /// scheduler.
        /// </summary>
        private void PushWatermark(Guid subscriptionId, long watermarkT)
        {
            try
            {
                Sink()?.OnWatermark(subscriptionId, watermarkT);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "InfoHub sink.OnWatermark threw for {SubscriptionId}.", subscriptionId);
            }
        }

        // ----- Test, connection and preview -----

        public async Task<PluginTestResult> TestAsync(CancellationToken cancellationToken)
        {
            // The probe lists the top-level folders and reports their count and the elapsed time.
            var sw = Stopwatch.StartNew();
            try
            {
                var folders = await _client.GetTopLevelFoldersAsync(cancellationToken).ConfigureAwait(false);
                sw.Stop();
                return PluginTestResult.Passed($"InfoHub reachable at {_opts.BaseAddressText}; {folders.Count} top-level folder(s).", sw.Elapsed,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["address"] = _opts.BaseAddressText,
                        ["topLevelFolders"] = folders.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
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
                // A definitive refusal is reported as an Authentication failure pointing at
                // ServerKeyToken. Anything else is reported as Connectivity pointing at Host.
                var refused = HttpConnectionFailure.Classify(ex).Definitive;
                return PluginTestResult.Failed($"InfoHub probe failed: {PluginFailure.Describe(ex)}", sw.Elapsed,
                    refused ? "Authentication" : "Connectivity", ex.GetType().Name + ": " + ex.Message,
                    refused ? nameof(InfoHubOptions.ServerKeyToken) : nameof(InfoHubOptions.Host));
            }
        }

        public async Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _client.GetTopLevelFoldersAsync(cancellationToken).ConfigureAwait(false);
                return PluginConnectionResult.Connected;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only the caller's own cancellation is rethrown. Other cancellations, such as an
                // HttpClient timeout, are classified as connection failures.
                throw;
            }
            catch (Exception ex)
            {
                return HttpConnectionFailure.Classify(ex);
            }
        }

        /// <summary>The path's rows as the range read would give them over the default lookback, capped.</summary>
        public async Task<ConnectorPreviewResult> PreviewAsync(string bindingPath, CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var catalog = Catalog();
                // If the background catalog is not ready but references are configured, a catalog
                // is built just for this preview and is not stored.
                if (catalog.BindingPaths.Count == 0 && _opts.References.Count > 0)
                    catalog = await InfoHubCatalog.BuildAsync(Id, _opts, _client, cancellationToken, _log).ConfigureAwait(false);
                var target = Resolve(catalog, bindingPath);
                if (target is null)
                {
                    sw.Stop();
                    return new ConnectorPreviewResult(false, $"Binding path '{bindingPath}' is not advertised by this connector.",
                        Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, object?>>(), sw.Elapsed);
                }

                var end = DateTimeOffset.UtcNow;
                // Catalog rows come unwindowed; other targets are read over DefaultLookback ending
                // now.
                var rows = target is CatalogTarget c
                    ? CatalogRows(c.Resolution)
                    : (await ReadAsync(target, end - _opts.DefaultLookback, end, cancellationToken).ConfigureAwait(false)).Rows;
                sw.Stop();
                var names = rows.Columns.Select(ColumnName).ToArray();
                // Keeps the newest rows: 120 rows give rows 70 to 119, and fewer than 50 give all
                // of them.
                var first = Math.Max(0, rows.RowCount - PreviewRowCap);
                var preview = Enumerable.Range(first, rows.RowCount - first)
                    .Select(r => (IReadOnlyDictionary<string, object?>)rows.Columns.ToDictionary(ColumnName, col => CellOf(col, r)))
                    .ToArray();
                // The message reports the full row count, not the number of rows previewed.
                return new ConnectorPreviewResult(true, $"{rows.RowCount} row(s).", names, preview, sw.Elapsed);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                sw.Stop();
                return new ConnectorPreviewResult(false, "InfoHub preview failed: " + PluginFailure.Describe(ex),
                    Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, object?>>(), sw.Elapsed);
            }
        }

        /// <summary>
        /// Column types not listed here get an empty name.
        /// </summary>
        private static string ColumnName(Column column) => column switch
        {
            DoubleColumn c => c.Name,
            LongColumn c => c.Name,
            StringColumn c => c.Name,
            BoolColumn c => c.Name,
            DateTimeColumn c => c.Name,
            FloatColumn c => c.Name,
            IntColumn c => c.Name,
            _ => string.Empty,
        };

        /// <summary>
        /// Each column's optional null mask turns masked cells into null. DateTime ticks become UTC
        /// DateTime values.
        /// </summary>
        private static object? CellOf(Column column, int row) => column switch
        {
            DoubleColumn c => c.Nulls is { } n && n[row] ? null : c.Values[row],
            LongColumn c => c.Nulls is { } n && n[row] ? null : c.Values[row],
            StringColumn c => c.Nulls is { } n && n[row] ? null : c.Values[row],
            BoolColumn c => c.Nulls is { } n && n[row] ? null : c.Values[row],
            DateTimeColumn c => c.Nulls is { } n && n[row] ? null : new DateTime(c.Ticks[row], DateTimeKind.Utc),
            FloatColumn c => c.Nulls is { } n && n[row] ? null : c.Values[row],
            IntColumn c => c.Nulls is { } n && n[row] ? null : c.Values[row],
            _ => null,
        };

        public async ValueTask DisposeAsync()
        {
            // A second call returns at once.
            if (_disposed)
                return;
            _disposed = true;
            // Cancelled first so the catalog loop and every poll stop before teardown continues.
            _cts.Cancel();
            // The keys are copied because Unsubscribe removes entries while iterating.
            Unsubscribe(_subscriptions.Keys.ToArray());
            if (_catalogTask is not null)
            {
                // Any exception from the catalog loop is ignored during disposal.
                try { await _catalogTask.ConfigureAwait(false); }
                catch (Exception) { }
            }
            await _heartbeat.DisposeAsync().ConfigureAwait(false);
            _cts.Dispose();
            // The client is disposed last, after the catalog loop has ended and the heartbeat is
            // disposed.
            await _client.DisposeAsync().ConfigureAwait(false);
        }
    }
}
