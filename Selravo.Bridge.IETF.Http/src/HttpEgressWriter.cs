using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// One HTTP egress connection. Receives decoded rowsets from the sink host, maps each to its
/// configured subscription, formats it and sends it to the configured endpoint.
/// </summary>
internal sealed class HttpEgressWriter : IEgressTarget
{
    private readonly IHttpEgressSender _sender;
    private readonly ILogger _log;
    /// <summary>
    /// Read once per call into a local so a concurrent UpdateConfig never mixes old mappings with a
    /// new connection within one rowset.
    /// </summary>
    private volatile Config _config;
    /// <summary>
    /// Keys of subscriptions already described in the log; the byte value is unused, the dictionary
    /// serves as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _describedSubs = new(StringComparer.Ordinal);
    private readonly EgressDestinationLog _destinationLog = new();

    public HttpEgressWriter(HttpEgressOptions options, IHttpEgressSender sender, ILogger log)
    {
        _sender = sender;
        _log = log;
        _config = Config.From(options, LogUnresolved, LogSanitised);
    }

    public void UpdateConfig(HttpEgressOptions options)
    {
        _config = Config.From(options, LogUnresolved, LogSanitised);
        // Cleared so each subscription is described again under the new mapping, which may format
        // it differently.
        _describedSubs.Clear();
        // Drop the one-shot destination-problem memory so a destination fixed (or broken) by a config
        // change is reported again rather than assumed to have resolved.
        _destinationLog.Clear();
    }

    public async Task OnRowSetAsync(EgressBatch batch, CancellationToken ct)
    {
        // Snapshot of the config; every later lookup in this call uses it, even if UpdateConfig
        // swaps the field meanwhile.
        var cfg = _config;
        if (!cfg.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out var mapped))
        {
            // A rowset for a subscription this sink has no mapping for — name it rather than drop
            // silently, so a connection set up under a different subscription is obvious in the log.
            _log.LogWarning(
                "Received a rowset for subscription '{Key}' with no matching HTTP mapping; dropping {Rows} row(s).",
                batch.Subscription.Key, batch.Rows.RowCount);
            return;
        }
        // Checked after the mapping lookup so an unmapped empty rowset is still reported.
        if (batch.Rows.RowCount == 0) return;

        // Describe the rowset's columns once per subscription.
        if (_describedSubs.TryAdd(batch.Subscription.Key, 0) && _log.IsEnabled(LogLevel.Information))
        {
            var columns = string.Join(", ", batch.Rows.Columns.Select(c => $"{c.PropertyUri} ({c.Type})"));
            _log.LogInformation("Egress subscription [{Mode} {Property}] first rowset has {Count} column(s): {Columns}",
                batch.Subscription.Mode, batch.Subscription.PropertyUri ?? batch.Subscription.TypeUri,
                batch.Rows.Columns.Count, columns);
        }

        var requests = BuildRequests(batch, mapped, cfg);
        if (requests.Count == 0) return; // e.g. no matched rows in measurement mode

        await _sender.SendAsync(cfg.Connection, requests, ct).ConfigureAwait(false);
    }

    public async Task OnTypeDescriptionAsync(EgressDescriptionBatch batch, CancellationToken ct)
    {
        var cfg = _config;
        var sub = batch.Subscription;
        if (!cfg.BySubscriptionKey.TryGetValue(sub.Key, out var mapped))
        {
            _log.LogWarning(
                "Received a type description for subscription '{Key}' with no matching HTTP mapping; dropping it.", sub.Key);
            return;
        }
        if (mapped.Options.BodyFormat == HttpBodyFormat.InfluxLineProtocol)
        {
            // InfluxDB line protocol carries numeric samples; a self-describing catalogue has no line
            // form. Skip rather than emit a malformed point.
            _log.LogWarning(
                "Type description subscription '{Key}' uses the InfluxLineProtocol body format, which cannot carry a description; skipping it.", sub.Key);
            return;
        }

        // Shares the described-set with rowsets, so a subscription key already described by a
        // rowset is not described again here.
        if (_describedSubs.TryAdd(sub.Key, 0) && _log.IsEnabled(LogLevel.Information))
            _log.LogInformation("Type description subscription [{TypeUri}] has {Count} column(s)",
                batch.Raw.TypeUri, batch.Leaves.Count);
        // No instance URI is passed; a description has no row, so instance-based tokens in the
        // path cannot resolve from it.
        if (!EgressDestinationTemplate.TryResolve(mapped.Options.Path, null, sub, batch.Metadata,
                PathRules, out var url, out var unresolved, out var sanitised))
        {
            LogUnresolved(sub, null, mapped.Options.Path, unresolved);
            return;
        }
        if (sanitised is not null) LogSanitised(sub, mapped.Options.Path, sanitised);

        var body = EgressDescriptionJsonPayload.ToJson(batch);
        var request = new HttpEgressRequest(CombineUrl(cfg.Connection.BaseUrl, url),
            mapped.Options.Method, body, "application/json", mapped.Headers);
        // Sent as a single request, whatever the mapping's batch mode.
        await _sender.SendAsync(cfg.Connection, new[] { request }, ct).ConfigureAwait(false);
    }

    public Task OnSubscriptionResetAsync(EgressSubscription subscription, CancellationToken ct)
    {
        // A stateless HTTP sink has no per-subscription egress state to invalidate — the next rowset
        // / type-description is posted as-is regardless of whether a reset preceded it.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the requests for a rowset per the mapping's <see cref="HttpEgressSubscriptionOptions.BatchMode"/>.
    /// </summary>
    private IReadOnlyList<HttpEgressRequest> BuildRequests(EgressBatch batch, MappedSubscription entry, Config config)
    {
        if (entry.Options.BatchMode == HttpBatchMode.RequestPerRow)
        {
            // Capacity is only a hint; rows whose path fails to resolve or produce no Influx point
            // are left out, so the list may be shorter.
            var requests = new List<HttpEgressRequest>(batch.Rows.RowCount);
            foreach (var row in batch.Rows.Rows)
            {
                // Each row resolves the path against its own instance URI, so rows in one batch
                // may go to different URLs.
                var r = Build(batch, entry, config, new[] { row }, row.InstanceUri ?? batch.Subscription.InstanceUri);
                if (r is not null) requests.Add(r.Value);
            }
            return requests;
        }

        // Single request for the whole batch — the destination template resolves against the first
        // row's provenance.
        var first = batch.Rows.Rows.Count > 0 ? batch.Rows.Rows[0] : null;
        // With no rows the subscription's instance URI is used and the body is an empty batch.
        var single = Build(batch, entry, config, batch.Rows.Rows, first?.InstanceUri ?? batch.Subscription.InstanceUri);
        return single is null ? Array.Empty<HttpEgressRequest>() : new[] { single.Value };
    }

    private HttpEgressRequest? Build(EgressBatch batch, MappedSubscription entry, Config config,
        IReadOnlyList<EgressRow> rows, string? instanceUri)
    {
        if (!EgressDestinationTemplate.TryResolve(entry.Options.Path, instanceUri, batch.Subscription, batch.Metadata,
                PathRules, out var url, out var unresolved, out var sanitised))
        {
            LogUnresolved(batch.Subscription, instanceUri, entry.Options.Path, unresolved);
            return null;
        }
        if (sanitised is not null) LogSanitised(batch.Subscription, entry.Options.Path, sanitised);

        var body = entry.Formatter.Format(batch, rows, entry.Options);
        // Only Influx treats an empty body as nothing to send; JSON formats never return empty for
        // rows, and an empty array is still posted.
        if (body.Length == 0 && entry.Options.BodyFormat == HttpBodyFormat.InfluxLineProtocol)
            return null; // measurement mode: nothing matched this row

        return new HttpEgressRequest(
            CombineUrl(config.Connection.BaseUrl, url),
            entry.Options.Method, body, entry.Formatter.ContentType, entry.Headers);
    }

    /// <summary>
    /// Writes a problem noticed resolving a destination through the shared <see cref="EgressDestinationLog"/>.
    /// </summary>
    private void LogUnresolved(EgressSubscription subscription, string? instanceUri, string template, string? token)
        => _destinationLog.Warn(_log, subscription, instanceUri, template, token);

    /// <summary>
    /// Reports destination segments whose characters were sanitised while resolving the template.
    /// </summary>
    private void LogSanitised(EgressSubscription subscription, string template,
        IReadOnlyList<EgressSanitisedSegment> segments) => _destinationLog.Sanitised(_log, subscription, template, segments);

    /// <summary>Destination paths are resolved with URI path-segment rules.</summary>
    private static readonly EgressSegmentRules PathRules = EgressSegmentRules.UriPathSegment;

    /// <summary>
    /// Joins the connection base URL with the resolved destination, which may itself be absolute
    /// (then it replaces the base URL); any other path, a leading '/' included, is appended to it.
    /// </summary>
    internal static string CombineUrl(string baseUrl, string path)
    {
        // An empty resolved path posts to the base URL unchanged.
        if (string.IsNullOrEmpty(path)) return baseUrl;
        // An absolute resolved path replaces the base URL entirely; the scheme check ignores case.
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return path;
        return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    internal static IHttpBodyFormatter CreateFormatter(HttpBodyFormat format,
        Action<EgressSubscription, string, string, string>? onUnresolved = null,
        Action<EgressSubscription, string, IReadOnlyList<EgressSanitisedSegment>>? onSanitised = null) => format switch
    {
        HttpBodyFormat.JsonLines => new JsonLinesBodyFormatter(),
        HttpBodyFormat.InfluxLineProtocol => new InfluxLineProtocolBodyFormatter(onUnresolved, onSanitised),
        _ => new JsonArrayBodyFormatter()
    };

    private sealed class Config
    {
        public required HttpEgressConnection Connection { get; init; }
        public required IReadOnlyDictionary<string, MappedSubscription> BySubscriptionKey { get; init; }

        public static Config From(HttpEgressOptions options,
            Action<EgressSubscription, string, string, string>? onUnresolved,
            Action<EgressSubscription, string, IReadOnlyList<EgressSanitisedSegment>>? onSanitised)
        {
            var map = new Dictionary<string, MappedSubscription>(StringComparer.Ordinal);
            foreach (var (key, sub) in options.Subscriptions)
            {
                // Subscriptions that cannot be converted are skipped, so their rowsets later hit
                // the no-mapping warning.
                if (!HttpEgressSubscriptionConverter.TryToEgressSubscription(key, sub, out var egress)) continue;

                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Defaults first, then per-subscription headers override them; names compare
                // ignoring case, as HTTP header names do.
                foreach (var (hk, hv) in options.DefaultHeaders) headers[hk] = hv;
                foreach (var (hk, hv) in sub.Headers) headers[hk] = hv;

                // Keyed by the converted subscription key, not the options key, so it matches the
                // key on incoming batches; a later duplicate overwrites an earlier one.
                map[egress.Key] = new MappedSubscription(sub,
                    CreateFormatter(sub.BodyFormat, onUnresolved, onSanitised),
                    headers);
            }
            return new Config { Connection = HttpEgressConnection.FromOptions(options), BySubscriptionKey = map };
        }
    }

    private sealed record MappedSubscription(
        HttpEgressSubscriptionOptions Options,
        IHttpBodyFormatter Formatter,
        IReadOnlyDictionary<string, string> Headers);
}
