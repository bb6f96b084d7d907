/*
 * Exposes configured HTTP endpoints as a datasource that answers range queries and keeps live
 * subscriptions. A range query resolves its binding path to an endpoint, exact match first and
 * then bracketed templates, and builds a template context from step state, path parameters,
 * variables and time bounds. It then runs the endpoint's chain, fetches one page, a paginated
 * series or a fan-out of requests, and maps the JSON into a row set with the timestamp column
 * first. Subscriptions are acknowledged at once and opened later on the thread pool: each gets a
 * snapshot through the same range path, then its own SSE reader or one shared poll loop feeds it.
 * The subscription table, the lifecycle token and the lock-guarded background tasks are shared by
 * these loops, and AttachSink must be called before Subscribe or every request is refused.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selravo.Connect.Abstractions;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.IETF.Http.Chain;
using Selravo.Connect.IETF.Http.Config;
using Selravo.Connect.IETF.Http.Http;
using Selravo.Connect.IETF.Http.Steps;
using Microsoft.Extensions.Logging;

namespace Selravo.Connect.IETF.Http;

/// <summary>
/// Range and subscription requests resolve their binding path through RelativePath, so paths with
/// or without the "{id}/" prefix reach the same endpoint.
/// </summary>
internal sealed class HttpDatasource : IDatasource, IAsyncDisposable
{
    private readonly string _id;
    private readonly HttpConnectorConfig _config;
    private readonly HttpClient _http;
    private readonly StepRunner _stepRunner;
    private readonly ChainRunner _chainRunner;
    private readonly JsonPathExtractor _extractor;
    private readonly ILogger _logger;
    private readonly Dictionary<string, Regex> _templatePatterns;

    /// <summary>
    /// Per-subscription state. The init-only members are fixed when Subscribe accepts the request,
    /// and the settable ones are updated by the open, poll and SSE paths. A LastEmittedTicks of 0
    /// means no row has been emitted yet, which PollOnceAsync treats as the first poll.
    /// </summary>
    private sealed class ActiveSub
    {
        public required Guid Id { get; init; }
        public required string BindingPath { get; init; }
        public required EndpointConfig Endpoint { get; init; }
        public required PushdownRequest Pushdown { get; init; }
        public required bool UseSse { get; init; }
        public required TimeSpan PollInterval { get; init; }
        public required TimeSpan AllowedLatency { get; init; }
        public DateTime NextPollAt { get; set; }
        public long LastEmittedTicks { get; set; }
        public long LastWatermarkT { get; set; }
        public bool SnapshotDone { get; set; }
    }

    /// <summary>
    /// Live subscriptions keyed by subscription id. Removing an entry is how Unsubscribe stops
    /// work: OpenAsync, the poll loop, PollOnceAsync and the SSE reader each check membership
    /// before acting.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ActiveSub> _subs = new();
    private readonly CancellationTokenSource _lifecycleCts = new();
    /// <summary>
    /// Guards _pollLoop and _sseTasks, which OpenAsync and EnsurePollLoop write from pool threads
    /// and DisposeAsync reads.
    /// </summary>
    private readonly object _loopLock = new();
    private readonly List<Task> _sseTasks = new();
    /// <summary>
    /// Each method that emits reads this into a local once, so a single call works with one sink
    /// even if AttachSink replaces it meanwhile.
    /// </summary>
    private ISubscriptionSink? _sink;
    private Task? _pollLoop;

    public HttpDatasource(
        string instanceId,
        HttpConnectorConfig config,
        HttpClient http,
        StepRunner stepRunner,
        ChainRunner chainRunner,
        JsonPathExtractor extractor,
        ILogger logger)
    {
        _id = instanceId;
        _config = config;
        _http = http;
        _stepRunner = stepRunner;
        _chainRunner = chainRunner;
        _extractor = extractor;
        _logger = logger;
        // Compiles one anchored regex per distinct template, keyed by its unprefixed path. An
        // endpoint counts as a template when its binding path contains '['. Distinct stops
        // ToDictionary from throwing when two endpoints share a template.
        _templatePatterns = config.Endpoints
            .Where(e => e.BindingPath.Contains('['))
            .Select(e => RelativePath(e.BindingPath))
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(rel => rel, CompileTemplatePattern, StringComparer.Ordinal);
    }

    // The catalog surface advertises binding paths qualified with the instance id.
    // RelativePath / _templatePatterns key off the unqualified form so dispatch remains unchanged.
    public IReadOnlyList<Selravo.Atlas.Shared.Ingestion.DatasourceDescriptor> Describe()
    {
        // Endpoints are split into static and template paths by the same '[' test the constructor
        // uses. Both lists are re-prefixed with the instance id, and the single descriptor takes
        // no parameters.
        var static_ = _config.Endpoints.Where(e => !e.BindingPath.Contains('[')).Select(e => AdvertisedPath(e.BindingPath)).ToArray();
        var templates = _config.Endpoints.Where(e => e.BindingPath.Contains('[')).Select(e => AdvertisedPath(e.BindingPath)).ToArray();
        return [ new Selravo.Atlas.Shared.Ingestion.DatasourceDescriptor("http:" + _id, Array.Empty<Selravo.Atlas.Shared.Ingestion.ParameterDescriptor>(), static_, templates) ];
    }

    /// <summary>
    /// Strips a leading "{id}/" only when something follows it. With id "plant1", "plant1/dev/temp"
    /// gives "dev/temp", while "plant1/" and "other/dev" come back unchanged, so configured and
    /// requested paths compare equal whether or not they were qualified.
    /// </summary>
    private string RelativePath(string bindingPath)
    {
        var prefix = _id + "/";
        return bindingPath.StartsWith(prefix, StringComparison.Ordinal) && bindingPath.Length > prefix.Length
            ? bindingPath[prefix.Length..]
            : bindingPath;
    }

    // "{id}/..." — the externally advertised coordinate (input to RelativePath).
    private string AdvertisedPath(string bindingPath) => _id + "/" + RelativePath(bindingPath);

    /// <summary>
    /// Blocks the calling thread until the async range pipeline finishes, and this entry point
    /// offers no way to cancel.
    /// </summary>
    public ConnectorRangeResponse GetRange(ConnectorRangeRequest request) =>
        GetRangeAsync(request, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Only stores the sink. OpenAsync keeps the sink it was handed, the SSE reader reads this
    /// field when it starts, and each poll reads it afresh.
    /// </summary>
    public void AttachSink(ISubscriptionSink sink) => _sink = sink;

    /// <summary>
    /// Checks each request on its own and returns one ack per request, in request order. Accepted
    /// requests are only recorded here; their snapshot and feed start later on a pool thread, so
    /// Active means accepted rather than delivering.
    /// </summary>
    public IReadOnlyList<SubscriptionAck> Subscribe(IReadOnlyList<SubscriptionRequest> requests)
    {
        var sink = _sink;
        var acks = new SubscriptionAck[requests.Count];
        var toOpen = new List<ActiveSub>();
        for (var i = 0; i < requests.Count; i++)
        {
            var request = requests[i];
            if (sink is null)
            {
                acks[i] = NotSupported(request, "No subscription sink attached.");
                continue;
            }
            var endpoint = FindEndpoint(request.BindingPath);
            if (endpoint is null)
            {
                acks[i] = NotSupported(request, $"No endpoint configured for binding path '{request.BindingPath}'.");
                continue;
            }
            // SSE is chosen whenever the endpoint names a stream path, whatever the Realtime
            // setting. Only a missing stream path together with Realtime "None" (any case) is
            // refused, and any other Realtime value falls through to polling.
            var useSse = !string.IsNullOrWhiteSpace(endpoint.Sse?.StreamPath);
            var pull = (endpoint.Realtime ?? "Poll").Trim();
            if (!useSse && pull.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                acks[i] = NotSupported(request, "Endpoint is pull-only (Realtime = None).");
                continue;
            }
            var pollInterval = endpoint.PollInterval ?? _config.Subscription.PollInterval;
            // A configured interval of zero or less falls back to 10 seconds.
            if (pollInterval <= TimeSpan.Zero) pollInterval = TimeSpan.FromSeconds(10);
            // Without a configured latency the default is twice the poll interval: 10 s polling
            // gives 20 s. This value lags every watermark behind now and widens the poll window.
            var allowedLatency = _config.Subscription.AllowedLatency ?? TimeSpan.FromTicks(pollInterval.Ticks * 2);
            var sub = new ActiveSub
            {
                Id = request.SubscriptionId, BindingPath = request.BindingPath, Endpoint = endpoint,
                Pushdown = request.Pushdown, UseSse = useSse, PollInterval = pollInterval,
                AllowedLatency = allowedLatency, NextPollAt = DateTime.UtcNow + pollInterval,
            };
            // A duplicate subscription id is still acknowledged Active with the new latency, but
            // the existing entry is kept and nothing new is opened.
            if (!_subs.TryAdd(request.SubscriptionId, sub))
                acks[i] = Active(request, allowedLatency);
            else
            {
                acks[i] = Active(request, allowedLatency);
                toOpen.Add(sub);
            }
        }
        // OpenAsync reports each subscription's failure to the sink as Faulted, and the task it
        // returns is discarded.
        if (toOpen.Count > 0)
            _ = Task.Run(() => OpenAsync(sink!, toOpen, _lifecycleCts.Token));

        SubscriptionAck Active(SubscriptionRequest r, TimeSpan l) => new(r.SubscriptionId, SubscriptionStatus.Active, PushdownResidual.Empty, null, l);
        SubscriptionAck NotSupported(SubscriptionRequest r, string error) => new(r.SubscriptionId, SubscriptionStatus.NotSupported, PushdownResidual.Empty, error, null);
        return acks;
    }

    /// <summary>
    /// Only removes entries, and ids not present are ignored. Background work notices on its next
    /// membership check, so one poll or SSE event already in flight may still be emitted
    /// afterwards.
    /// </summary>
    public void Unsubscribe(IReadOnlyList<Guid> subscriptionIds)
    {
        foreach (var id in subscriptionIds)
            _subs.TryRemove(id, out _);
    }

    /// <summary>
    /// Opens subscriptions one by one: snapshot, then SnapshotComplete, then the live feed. SSE
    /// readers start right away, while polled subscriptions only set SnapshotDone, and the shared
    /// poll loop is ensured once at the end.
    /// </summary>
    private async Task OpenAsync(ISubscriptionSink sink, List<ActiveSub> subs, CancellationToken ct)
    {
        var startPoll = false;
        var sseStarted = new List<Task>();
        foreach (var sub in subs)
        {
            // Skips subscriptions removed since Subscribe returned, and all remaining ones once
            // shutdown has begun.
            if (ct.IsCancellationRequested || !_subs.ContainsKey(sub.Id)) continue;
            try
            {
                // An endpoint without a request path has no range mapping, so it gets no snapshot
                // rows but still reports SnapshotComplete.
                if (!string.IsNullOrEmpty(sub.Endpoint.Path))
                {
                    // The snapshot watermark is taken before the fetch starts and lagged by
                    // AllowedLatency. With 20 s latency it sits 20 s behind the moment this open
                    // began.
                    var asOfT = DateTime.UtcNow.Ticks - sub.AllowedLatency.Ticks;
                    var snap = await GetRangeAsync(new ConnectorRangeRequest(sub.BindingPath, sub.Pushdown), ct).ConfigureAwait(false);
                    // An empty snapshot emits nothing and leaves LastEmittedTicks and
                    // LastWatermarkT at 0, so the first poll uses the window-based cutoff.
                    if (snap.Rows.RowCount > 0)
                    {
                        var maxT = MaxTicks(snap.Rows);
                        sink.OnRows(sub.Id, snap.Rows, EmitKind.Snapshot, asOfT);
                        sub.LastEmittedTicks = maxT;
                        sub.LastWatermarkT = asOfT;
                    }
                }
                sink.OnStatus(sub.Id, SubscriptionStatus.SnapshotComplete, null);
                // SnapshotDone is set only after SnapshotComplete is reported. The poll loop skips
                // subscriptions until then, so appends never precede the snapshot.
                sub.SnapshotDone = true;
                if (sub.UseSse)
                    sseStarted.Add(Task.Run(() => RunSseAsync(sub, ct), ct));
                else
                    startPoll = true;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // A failed open removes the subscription so no loop picks it up, then reports
                // Faulted. An exception thrown by the sink itself is swallowed so the remaining
                // subscriptions still open.
                _logger.LogWarning(ex, "HTTP subscription open failed for {Path}; emitting Faulted.", sub.BindingPath);
                _subs.TryRemove(sub.Id, out _);
                try { sink.OnStatus(sub.Id, SubscriptionStatus.Faulted, ex.Message); } catch { }
            }
        }
        // Hand newly-opened SSE readers to DisposeAsync so shutdown awaits them too.
        if (sseStarted.Count > 0)
        {
            lock (_loopLock) _sseTasks.AddRange(sseStarted);
        }
        // The poll loop is ensured only when at least one polled subscription finished its
        // snapshot in this call.
        if (startPoll) EnsurePollLoop();
    }

    /// <summary>
    /// Starts the single shared poll loop at most once for the life of the instance, and the lock
    /// lets concurrent OpenAsync calls create only one. Once started it runs until the lifecycle
    /// token is cancelled, even when no subscriptions remain.
    /// </summary>
    private void EnsurePollLoop()
    {
        lock (_loopLock)
        {
            _pollLoop ??= Task.Run(() => RunPollLoopAsync(_lifecycleCts.Token));
        }
    }

    /// <summary>
    /// Wakes every 250 ms and polls each due subscription one after another. A poll therefore runs
    /// up to one tick later than its due time, and a slow poll delays the ones after it.
    /// </summary>
    private async Task RunPollLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var now = DateTime.UtcNow;
                foreach (var sub in _subs.Values)
                {
                    // SSE subscriptions are fed by their own reader, and polled ones wait until
                    // OpenAsync has reported their snapshot.
                    if (sub.UseSse || !sub.SnapshotDone || now < sub.NextPollAt) continue;
                    // The next due time is set from this tick's time before polling, so a failed
                    // or slow poll is not retried on the following tick.
                    sub.NextPollAt = now + sub.PollInterval;
                    await PollOnceAsync(sub, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Fetches rows newer than a lagged cutoff, drops those already emitted and advances the
    /// watermark. Exceptions other than cancellation are logged and swallowed; NextPollAt has
    /// already moved, so the retry comes one interval later.
    /// </summary>
    private async Task PollOnceAsync(ActiveSub sub, CancellationToken ct)
    {
        var sink = _sink;
        if (sink is null || !_subs.ContainsKey(sub.Id)) return;
        try
        {
            var now = DateTime.UtcNow;
            var asOfT = now.Ticks - sub.AllowedLatency.Ticks;
            // After an empty snapshot, cutoff = now − interval − latency, so 10 s and 20 s give a
            // 30 s look-back. Later polls request from LastEmittedTicks − latency, an overlap that
            // RowsAfter then trims back to rows strictly after LastEmittedTicks.
            var cutoffT = sub.LastEmittedTicks == 0
                ? (now - sub.PollInterval - sub.AllowedLatency).Ticks
                : sub.LastEmittedTicks - sub.AllowedLatency.Ticks;
            // The pull request carries only this Timestamp > cutoff predicate, from which
            // GetRangeAsync derives the request's from bound.
            var lagPred = new ComparePredicate(
                PushdownCompareOp.Gt,
                new FieldRefExpr(["Timestamp"]),
                new DateTimeLiteralExpr(cutoffT));
            var pullReq = new PushdownRequest(lagPred, [], null, null);
            var raw = (await GetRangeAsync(new ConnectorRangeRequest(sub.BindingPath, pullReq), ct).ConfigureAwait(false)).Rows;
            // With LastEmittedTicks at 0, every row with a positive timestamp passes the trim.
            var trimmed = RowsAfter(raw, sub.LastEmittedTicks, out var newMax);

            if (trimmed.RowCount > 0)
            {
                sink.OnRows(sub.Id, trimmed, EmitKind.Update, asOfT);
                sub.LastEmittedTicks = Math.Max(sub.LastEmittedTicks, newMax);
            }
            // The watermark only moves forward. When rows were sent, OnRows already carried asOfT,
            // so a separate OnWatermark goes out only after an empty poll.
            if (asOfT > sub.LastWatermarkT)
            {
                sub.LastWatermarkT = asOfT;
                if (trimmed.RowCount == 0)
                    sink.OnWatermark(sub.Id, asOfT);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HTTP poll failed for {Path}; will retry next interval.", sub.BindingPath);
        }
    }

    /// <summary>
    /// Keeps one SSE connection per subscription and reconnects until shutdown or unsubscribe. A
    /// connection that drops with an error waits 2 s before reconnecting, while a stream the server
    /// ends cleanly is reopened at once.
    /// </summary>
    private async Task RunSseAsync(ActiveSub sub, CancellationToken ct)
    {
        var sink = _sink;
        if (sink is null) return;
        while (!ct.IsCancellationRequested && _subs.ContainsKey(sub.Id))
        {
            try
            {
                // The template context is rebuilt on every connection, so a reconnect uses the
                // step runner's current state and the path parameters of the concrete binding
                // path.
                var stepSnap = _stepRunner.Context.Snapshot();
                var pathParams = ExtractPathParams(sub.Endpoint.BindingPath, sub.BindingPath);
                var ctx = new TemplateContext { Steps = stepSnap, Params = pathParams, Vars = _config.Variables };
                var url = _stepRunner.BuildUrl(sub.Endpoint.Sse!.StreamPath!, new Dictionary<string, string>(), ctx);
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                _stepRunner.ApplyHeaders(request, sub.Endpoint.Headers, ctx);
                // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
                // read as an open-ended stream rather than buffered.
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                while (!ct.IsCancellationRequested && _subs.ContainsKey(sub.Id))
                {
                    var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    // A null line means the server closed the stream. Leaving the inner loop
                    // disposes the response, and the outer loop connects again.
                    if (line == null) break;
                    // Only "data:" lines are used, and event, id, comment and blank lines are
                    // ignored. Each data line is parsed as a separate JSON event rather than
                    // joined with the data lines after it.
                    if (line.StartsWith("data:", StringComparison.Ordinal))
                    {
                        var payload = line[5..].Trim();
                        if (payload.Length == 0) continue;
                        EmitSseEvent(sink, sub, payload);
                    }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // An error that comes after cancellation or unsubscribe ends the reader instead of
                // reconnecting.
                if (ct.IsCancellationRequested || !_subs.ContainsKey(sub.Id)) return;
                _logger.LogWarning(ex, "SSE stream for {Path} dropped; reconnecting in 2s.", sub.BindingPath);
                // Cancellation during the back-off also ends the reader.
                try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
                catch { return; }
            }
        }
    }

    /// <summary>
    /// Maps one JSON event to rows and emits them as an update whose watermark is the newest event
    /// timestamp, not a latency-lagged clock. Invalid JSON is logged and skipped; other exception
    /// types are not caught here and reach RunSseAsync, which handles them as a dropped connection.
    /// </summary>
    private void EmitSseEvent(ISubscriptionSink sink, ActiveSub sub, string payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var mapping = sub.Endpoint.Sse!;
            // Each SSE mapping setting falls back to the endpoint's own: an empty timestamp path
            // or format, a null custom format or an empty column list.
            var tsPath = string.IsNullOrEmpty(mapping.TimestampPath) ? sub.Endpoint.TimestampPath : mapping.TimestampPath;
            var tsFmt = string.IsNullOrEmpty(mapping.TimestampFormat) ? sub.Endpoint.TimestampFormat : mapping.TimestampFormat;
            var tsCustom = mapping.TimestampCustomFormat ?? sub.Endpoint.TimestampCustomFormat;
            var cols = mapping.Columns is { Count: > 0 } ? mapping.Columns : sub.Endpoint.Columns;
            var (ts, valueCols) = ResponseMapper.Map(doc.RootElement, tsPath, tsFmt, tsCustom, cols, _extractor);
            // An event that yields no timestamps is dropped without emitting anything.
            if (ts.Length == 0) return;
            var full = new CompoundRowSet(ts.Length, BuildFullColumns(ts, valueCols));
            var maxT = ts.Max();
            sink.OnRows(sub.Id, full, EmitKind.Update, maxT);
            sub.LastEmittedTicks = Math.Max(sub.LastEmittedTicks, maxT);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "SSE event for {Path} was not valid JSON; skipping.", sub.BindingPath);
        }
    }

    /// <summary>
    /// Serves GetRange, snapshots and polls alike. An unknown path or an endpoint without a request
    /// path yields zero rows with the timestamp-stripped residual; otherwise the Timestamp column
    /// comes first in the result.
    /// </summary>
    private async Task<ConnectorRangeResponse> GetRangeAsync(ConnectorRangeRequest request, CancellationToken ct)
    {
        var endpoint = FindEndpoint(request.BindingPath);
        if (endpoint is null)
        {
            _logger.LogWarning("No endpoint configured for binding path {Path}", request.BindingPath);
            return EmptyResponse(request.Pushdown);
        }

        // Skip the HTTP pipeline entirely when the endpoint has no request path (pull-only endpoints
        // are only usable for subscriptions; they have no GetRange mapping).
        if (string.IsNullOrEmpty(endpoint.Path))
        {
            return EmptyResponse(request.Pushdown);
        }

        // A non-template endpoint gets an empty parameter set.
        var pathParams = ExtractPathParams(endpoint.BindingPath, request.BindingPath);
        // The time bounds reach the server as formatted From/To template values, which is why
        // timestamp comparisons are left out of the residual below.
        var (from, to) = FormatBounds(request.Pushdown, endpoint);

        // Strip timestamp comparisons — server owns scoping over HTTP. All other predicates
        // (pinned columns, OR-groups, non-timestamp comparisons) are forwarded as residual.
        var residual = TimestampBounds.StripTimestampComparisons(request.Pushdown);

        var baseCtx = new TemplateContext
        {
            Steps = _stepRunner.Context.Snapshot(),
            Params = pathParams,
            Vars = _config.Variables,
            From = from,
            To = to
        };

        // The chain runs first, and its result context, not baseCtx, drives the requests below,
        // including fan-out references rooted at "chain".
        var chainResult = await _chainRunner.RunAsync(endpoint.Chain, baseCtx, ct);

        long[] timestamps;
        Column[] valueColumns;
        if (endpoint.FanOut is not null)
        {
            (timestamps, valueColumns) = await ExecuteFanOutAsync(endpoint, chainResult, ct);
        }
        else
        {
            (timestamps, valueColumns) = await ExecuteEndpointAsync(endpoint, chainResult, ct);
        }

        var allColumns = BuildFullColumns(timestamps, valueColumns);
        return new ConnectorRangeResponse(new CompoundRowSet(timestamps.Length, allColumns), residual);
    }

    /// <summary>
    /// Runs the endpoint once per fan-out item, with the item set on each context and at most
    /// FanOutConcurrency requests in flight. Task.WhenAll returns results in item order, so the
    /// merge sees them in the order of the resolved array.
    /// </summary>
    private async Task<(long[], Column[])> ExecuteFanOutAsync(EndpointConfig endpoint, TemplateContext ctx, CancellationToken ct)
    {
        // A reference that resolves to nothing gives an empty result without sending any request.
        var items = ResolveFanOutArray(endpoint.FanOut!, ctx);
        if (items.Length == 0)
            return (Array.Empty<long>(), Array.Empty<Column>());

        using var semaphore = new SemaphoreSlim(endpoint.FanOutConcurrency);
        var tasks = items.Select(async item =>
        {
            await semaphore.WaitAsync(ct);
            try
            {
                var itemCtx = ctx.WithFanOutItem(item);
                return await ExecuteEndpointAsync(endpoint, itemCtx, ct);
            }
            finally
            {
                semaphore.Release();
            }
        }).ToArray();

        var results = await Task.WhenAll(tasks);
        return ResponseMapper.Merge(results);
    }

    /// <summary>
    /// A null pagination or Type "None" means one request with no paging parameters; any other type
    /// goes through the pagination loop.
    /// </summary>
    private async Task<(long[], Column[])> ExecuteEndpointAsync(EndpointConfig endpoint, TemplateContext ctx, CancellationToken ct)
    {
        var pagination = endpoint.Pagination;
        if (pagination is null || pagination.Type == "None")
            return await FetchPageAsync(endpoint, ctx, null, ct);

        return await ExecutePaginatedAsync(endpoint, ctx, ct);
    }

    /// <summary>
    /// Collects pages until an empty page, a short page or MaxPages full pages. With PageSize 100
    /// and MaxPages 3, responses of 100, 100 and 40 rows are requested at offsets 0, 100 and 200
    /// (or pages FirstPage to FirstPage+2), and the 40-row page ends the loop.
    /// </summary>
    private async Task<(long[], Column[])> ExecutePaginatedAsync(EndpointConfig endpoint, TemplateContext ctx, CancellationToken ct)
    {
        var pagination = endpoint.Pagination!;
        var parts = new List<(long[], Column[])>();
        var page = pagination.FirstPage;
        var offset = 0;
        string? cursor = null;

        var pageNum = 0;
        while (pageNum < pagination.MaxPages)
        {
            Dictionary<string, string> pageParams;
            switch (pagination.Type)
            {
                case "OffsetLimit":
                    pageParams = new Dictionary<string, string>
                    {
                        [pagination.PageSizeParam] = pagination.PageSize.ToString(),
                        [pagination.OffsetParam!] = offset.ToString()
                    };
                    break;
                case "PageNumber":
                    pageParams = new Dictionary<string, string>
                    {
                        [pagination.PageSizeParam] = pagination.PageSize.ToString(),
                        [pagination.PageParam!] = page.ToString()
                    };
                    break;
                case "Cursor":
                    // The first cursor request carries only the page size. The cursor stays null
                    // in this loop because FetchPageAsync requests the following pages itself.
                    pageParams = cursor is null
                        ? new Dictionary<string, string> { [pagination.PageSizeParam] = pagination.PageSize.ToString() }
                        : new Dictionary<string, string>
                        {
                            [pagination.PageSizeParam] = pagination.PageSize.ToString(),
                            [pagination.NextCursorParam!] = cursor
                        };
                    break;
                // Unrecognised types send no paging parameters.
                default:
                    pageParams = new Dictionary<string, string>();
                    break;
            }

            var (timestamps, valueColumns) = await FetchPageAsync(endpoint, ctx, pageParams, ct);
            // An empty page ends paging. FetchPageAsync also returns empty on an HTTP error, so a
            // failed page stops the series and the earlier pages are kept.
            if (timestamps.Length == 0) break;

            parts.Add((timestamps, valueColumns));

            // For Cursor the loop stops after one call, since FetchPageAsync has already followed
            // the cursor chain and returned the merged pages.
            if (pagination.Type == "Cursor")
            {
                if (timestamps.Length < pagination.PageSize) break;
                // cursor value extracted inside FetchPageAsync via responseCursorPath
                break; // single cursor step: request N rows, done — caller must re-invoke for next cursor page
            }

            // The offset advances by the rows actually received, not by PageSize.
            offset += timestamps.Length;
            page++;
            // pageNum counts only full pages, so at most MaxPages requests are made.
            if (timestamps.Length < pagination.PageSize) break;
            pageNum++;
        }

        return ResponseMapper.Merge(parts);
    }

    /// <summary>
    /// Sends one request and maps its JSON body. On a first 401 the step runner is asked to
    /// recover, and the context is rebuilt with a fresh step snapshot that keeps chain, params,
    /// bounds and fan-out item before one retry. A second 401 or any other failure status is logged
    /// and yields zero rows.
    /// </summary>
    private async Task<(long[], Column[])> FetchPageAsync(
        EndpointConfig endpoint,
        TemplateContext ctx,
        Dictionary<string, string>? extraQuery,
        CancellationToken ct)
    {
        for (var attempt = 0; attempt <= 1; attempt++)
        {
            using var response = await SendEndpointRequestAsync(endpoint, ctx, extraQuery, ct);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
            {
                await _stepRunner.OnUnauthorizedAsync(ct);
                ctx = new TemplateContext
                {
                    Steps = _stepRunner.Context.Snapshot(),
                    Chain = ctx.Chain,
                    Params = ctx.Params,
                    Vars = _config.Variables,
                    From = ctx.From,
                    To = ctx.To,
                    FanOutItem = ctx.FanOutItem
                };
                continue;
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Endpoint {Path} returned {Status}", endpoint.Path, response.StatusCode);
                return (Array.Empty<long>(), Array.Empty<Column>());
            }

            // A body that deserialises to null is treated as an empty page.
            using var doc = await response.Content.ReadFromJsonAsync<JsonDocument>(ct);
            if (doc is null) return (Array.Empty<long>(), Array.Empty<Column>());

            // Cursor: extract next cursor path and recurse for next page
            if (endpoint.Pagination?.Type == "Cursor")
            {
                // With cursor pagination and a configured cursor path, pages are followed
                // recursively: each call maps its own page, reads the next cursor from the body
                // and requests the next page, until the cursor is empty or a page is short.
                var nextCursorPath = endpoint.Pagination.NextCursorPath;
                if (nextCursorPath is not null)
                {
                    var (ts, cols) = ResponseMapper.Map(doc.RootElement, endpoint, _extractor);
                    if (ts.Length == 0) return (ts, cols);

                    var nextCursor = _extractor.ExtractScalar(doc.RootElement, nextCursorPath);
                    if (string.IsNullOrEmpty(nextCursor) || ts.Length < endpoint.Pagination.PageSize)
                        return (ts, cols);

                    var cursorParams = new Dictionary<string, string>
                    {
                        [endpoint.Pagination.PageSizeParam] = endpoint.Pagination.PageSize.ToString(),
                        [endpoint.Pagination.NextCursorParam!] = nextCursor
                    };
                    var (ts2, cols2) = await FetchPageAsync(endpoint, ctx, cursorParams, ct);
                    // Each level merges its own page ahead of everything fetched after it, so rows
                    // come out in page order.
                    return ResponseMapper.Merge([(ts, cols), (ts2, cols2)]);
                }
            }

            return ResponseMapper.Map(doc.RootElement, endpoint, _extractor);
        }

        return (Array.Empty<long>(), Array.Empty<Column>());
    }

    private Task<HttpResponseMessage> SendEndpointRequestAsync(
        EndpointConfig endpoint,
        TemplateContext ctx,
        Dictionary<string, string>? extraQuery,
        CancellationToken ct)
    {
        var url = _stepRunner.BuildUrl(endpoint.Path, extraQuery ?? [], ctx);
        // The configured method is upper-cased to build the HttpMethod.
        var request = new HttpRequestMessage(new HttpMethod(endpoint.Method.ToUpperInvariant()), url);
        _stepRunner.ApplyHeaders(request, endpoint.Headers, ctx);

        // A body is attached only when one is configured and Method is not "GET".
        if (endpoint.Body is not null && endpoint.Method != "GET")
            request.Content = StepRunner.BuildContent(endpoint.Body, endpoint.ContentType, ctx);

        return _http.SendAsync(request, ct);
    }

    /// <summary>
    /// An exact match on unprefixed paths wins. Otherwise templates are tried in configuration
    /// order and the first whose regex matches is used, so overlapping templates resolve to the
    /// earlier one; null when neither matches.
    /// </summary>
    private EndpointConfig? FindEndpoint(string bindingPath)
    {
        var relative = RelativePath(bindingPath);

        var exact = _config.Endpoints.FirstOrDefault(e => string.Equals(RelativePath(e.BindingPath), relative, StringComparison.Ordinal));
        if (exact is not null) return exact;

        foreach (var endpoint in _config.Endpoints.Where(e => e.BindingPath.Contains('[')))
        {
            if (_templatePatterns.TryGetValue(RelativePath(endpoint.BindingPath), out var re) && re.IsMatch(relative))
                return endpoint;
        }
        return null;
    }

    /// <summary>
    /// Captures template parameter values from the concrete path, with both paths compared without
    /// the instance prefix. A non-template or non-matching path gives an empty dictionary.
    /// </summary>
    private Dictionary<string, string> ExtractPathParams(string template, string concrete)
    {
        if (!_templatePatterns.TryGetValue(RelativePath(template), out var re))
            return [];
        var match = re.Match(RelativePath(concrete));
        if (!match.Success) return [];
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // GetGroupNames lists the whole-match group "0" first, which Skip(1) drops, leaving only
        // the bracketed parameter names.
        foreach (var name in re.GetGroupNames().Skip(1))
            result[name] = match.Groups[name].Value;
        return result;
    }

    /// <summary>
    /// Resolves a "root.scope.key" reference such as "steps.login.items" against step or chain
    /// values, and the split limit of 3 keeps any further dots inside the key. An array yields its
    /// elements, any other value becomes one item, and an unknown root or missing name yields
    /// nothing.
    /// </summary>
    private JsonElement[] ResolveFanOutArray(string reference, TemplateContext ctx)
    {
        var parts = reference.Split('.', 3);
        if (parts.Length != 3) return [];

        var root = parts[0] switch
        {
            "steps" => ctx.Steps,
            "chain" => ctx.Chain,
            _ => null
        };

        if (root is null || !root.TryGetValue(parts[1], out var scope) || !scope.TryGetValue(parts[2], out var value))
            return [];

        return value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().ToArray()
            : [value];
    }

    /// <summary>
    /// Turns the pushdown's timestamp range into request strings. The sentinel bounds long.MinValue
    /// and long.MaxValue become one hour before now and now, so an unbounded query at 12:00 asks
    /// for 11:00 to 12:00.
    /// </summary>
    private (string from, string to) FormatBounds(PushdownRequest pushdown, EndpointConfig endpoint)
    {
        var (lowerTicks, upperTicks) = TimestampBounds.Extract(pushdown.Predicate);
        var nowTicks = DateTime.UtcNow.Ticks;
        if (lowerTicks == long.MinValue) lowerTicks = nowTicks - TimeSpan.FromHours(1).Ticks;
        if (upperTicks == long.MaxValue) upperTicks = nowTicks;

        // Request formatting falls back to the response timestamp settings when no
        // request-specific ones are set.
        var format = endpoint.RequestTimestampFormat ?? endpoint.TimestampFormat;
        var customFormat = endpoint.RequestTimestampCustomFormat ?? endpoint.TimestampCustomFormat;
        return (FormatTimestamp(lowerTicks, format, customFormat), FormatTimestamp(upperTicks, format, customFormat));
    }

    /// <summary>
    /// The Unix formats truncate to whole seconds or milliseconds: 90.7 s after the epoch gives
    /// "90" in UnixSeconds. Custom without a pattern and any unknown format use the ISO 8601
    /// round-trip "o" form.
    /// </summary>
    private static string FormatTimestamp(long ticks, string format, string? customFormat)
    {
        var dt = new DateTime(ticks, DateTimeKind.Utc);
        return format switch
        {
            "UnixSeconds" => new DateTimeOffset(dt).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
            "UnixMilliseconds" => new DateTimeOffset(dt).ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Custom" => dt.ToString(customFormat ?? "o", System.Globalization.CultureInfo.InvariantCulture),
            _ => dt.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Prepends a Timestamp DateTimeColumn without a null mask, and the value columns follow from
    /// index 1. MaxTicks and RowsAfter find this column by its name.
    /// </summary>
    private static Column[] BuildFullColumns(long[] timestamps, Column[] valueColumns)
    {
        var all = new Column[valueColumns.Length + 1];
        all[0] = new DateTimeColumn("Timestamp", null, timestamps);
        valueColumns.CopyTo(all, 1);
        return all;
    }

    /// <summary>
    /// Zero rows and no columns, with the same timestamp-stripped residual a real response would
    /// carry.
    /// </summary>
    private static ConnectorRangeResponse EmptyResponse(PushdownRequest pushdown)
    {
        var residual = TimestampBounds.StripTimestampComparisons(pushdown);
        return new ConnectorRangeResponse(new CompoundRowSet(0, Array.Empty<Column>()), residual);
    }

    private static Regex CompileTemplatePattern(string template)
    {
        // Regex.Escape escapes '[' but leaves ']' as it is, so the pattern below accepts the
        // closing bracket with or without a backslash. The rest of the template is matched
        // literally, and the result is anchored at both ends.
        var escaped = Regex.Escape(template);
        // A bracketed name such as "[id]" or "[id:string]" becomes a named group matching one
        // segment with no slash. Example: "dev/[id]/temp" matches "dev/42/temp" with id = 42.
        var pattern = Regex.Replace(escaped, @"\\\[(\w+)(?::\w+)?\\?\]", "(?<$1>[^/]+)");
        return new Regex("^" + pattern + "$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Largest tick in the Timestamp column, counted from 0, so a missing column or no rows gives
    /// 0.
    /// </summary>
    private static long MaxTicks(CompoundRowSet rows)
    {
        var ts = rows.Columns.OfType<DateTimeColumn>().FirstOrDefault(c => c.Name == "Timestamp");
        var max = 0L;
        if (ts is not null)
            foreach (var t in ts.Ticks) if (t > max) max = t;
        return max;
    }

    /// <summary>
    /// Keeps rows whose timestamps are strictly after afterTicks and reports the largest kept tick
    /// in maxTicks. Timestamps 5, 10 and 15 with afterTicks 10 keep only 15 and set maxTicks to 15;
    /// if nothing is kept, maxTicks stays at afterTicks.
    /// </summary>
    private static CompoundRowSet RowsAfter(CompoundRowSet rows, long afterTicks, out long maxTicks)
    {
        maxTicks = afterTicks;
        var ts = rows.Columns.OfType<DateTimeColumn>().FirstOrDefault(c => c.Name == "Timestamp");
        // Without a Timestamp column or without rows, an empty row set with a zero-length copy of
        // each column is returned.
        if (ts is null || rows.RowCount == 0)
            return new CompoundRowSet(0, rows.Columns.Select(c => SliceColumn(c, Array.Empty<int>())).ToArray());
        var keep = new List<int>();
        for (var i = 0; i < ts.Ticks.Length; i++)
        {
            if (ts.Ticks[i] <= afterTicks) continue;
            keep.Add(i);
            if (ts.Ticks[i] > maxTicks) maxTicks = ts.Ticks[i];
        }
        // When every row survives, the original row set is returned rather than a copy.
        if (keep.Count == rows.RowCount) return rows;
        return new CompoundRowSet(keep.Count, rows.Columns.Select(c => SliceColumn(c, keep)).ToArray());
    }

    /// <summary>
    /// Copies the selected rows of a typed column in index order, null mask included. Column types
    /// not listed here are returned as they are.
    /// </summary>
    private static Column SliceColumn(Column col, IReadOnlyList<int> idx) => col switch
    {
        DoubleColumn c => new DoubleColumn(c.Name, SliceNulls(c.Nulls, idx), Gather(c.Values, idx)),
        FloatColumn c => new FloatColumn(c.Name, SliceNulls(c.Nulls, idx), Gather(c.Values, idx)),
        LongColumn c => new LongColumn(c.Name, SliceNulls(c.Nulls, idx), Gather(c.Values, idx)),
        IntColumn c => new IntColumn(c.Name, SliceNulls(c.Nulls, idx), Gather(c.Values, idx)),
        BoolColumn c => new BoolColumn(c.Name, SliceNulls(c.Nulls, idx), Gather(c.Values, idx)),
        StringColumn c => new StringColumn(c.Name, SliceNulls(c.Nulls, idx), Gather(c.Values, idx)),
        DateTimeColumn c => new DateTimeColumn(c.Name, SliceNulls(c.Nulls, idx), Gather(c.Ticks, idx)),
        _ => col,
    };

    /// <summary>
    /// Indices outside src throw, as array indexing does.
    /// </summary>
    private static T[] Gather<T>(T[] src, IReadOnlyList<int> idx)
    {
        var r = new T[idx.Count];
        for (var i = 0; i < idx.Count; i++) r[i] = src[idx[i]];
        return r;
    }

    /// <summary>
    /// A column without a null mask stays without one.
    /// </summary>
    private static bool[]? SliceNulls(bool[]? nulls, IReadOnlyList<int> idx)
    {
        if (nulls is null) return null;
        var r = new bool[idx.Count];
        for (var i = 0; i < idx.Count; i++) r[i] = nulls[idx[i]];
        return r;
    }

    /// <summary>
    /// Cancels the lifecycle token first so the poll loop, the SSE readers and pending opens stop,
    /// then awaits the loop and every registered SSE reader while ignoring their exceptions. The
    /// token is disposed only after they finish, and the HttpClient passed in is not disposed here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await _lifecycleCts.CancelAsync().ConfigureAwait(false); } catch { }
        Task[] sse;
        Task? pollLoop;
        // The task references are copied under the lock, so a concurrent OpenAsync that registers
        // readers does not change the list while it is awaited.
        lock (_loopLock)
        {
            pollLoop = _pollLoop;
            sse = _sseTasks.ToArray();
        }
        if (pollLoop is not null)
            try { await pollLoop.ConfigureAwait(false); } catch { }
        foreach (var t in sse)
            try { await t.ConfigureAwait(false); } catch { }
        _lifecycleCts.Dispose();
    }
}
