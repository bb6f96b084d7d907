/*
 * Turns each typed InfoHub read into a relative path plus query string and sends it through one
 * shared GET helper. Ids are formatted with the invariant culture, the optional measure filters
 * become a leading `?` query, and time windows become UTC round-trip `start`/`end` parameters.
 * Detail flags are appended after the window. The helper adds the bearer token per request and
 * maps status codes to exceptions. It then deserializes the body as a JSON list. The wrapped
 * HttpClient is disposed with this object only when the constructor's flag says this object owns
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Connect.InfoHub.Client.Http;

/// <summary>
/// The InfoHub client over its REST API (<c>/api/v2</c>): every request carries the ServerKey
/// token as <c>Authorization: Bearer</c>, every reply is a JSON array of the requested records.
/// A reply refused as too large surfaces as <see cref="InfoHubReadTooLargeException"/>; any other
/// failure status as <see cref="HttpRequestException"/> carrying it.
/// </summary>
public sealed class HttpInfoHubClient : IInfoHubClient
{
    /// <summary>
    /// Relative with no leading slash, so it is resolved against the HttpClient's BaseAddress. A
    /// base address with a path keeps that path only if it ends in '/'.
    /// </summary>
    private const string Api = "api/v2/";

    /// <summary>
    /// Web defaults read camelCase property names case-insensitively and accept numbers written as
    /// strings. The string enum converter lets enum fields arrive as their names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient _http;
    private readonly InfoHubClientOptions _options;
    /// <summary>
    /// True only when this object owns the HttpClient; DisposeAsync checks it.
    /// </summary>
    private readonly bool _disposeHttpClient;

    public HttpInfoHubClient(HttpClient http, InfoHubClientOptions options, bool disposeHttpClient)
    {
        _http = http;
        _options = options;
        _disposeHttpClient = disposeHttpClient;
        // Keeps any base address the caller already set on the HttpClient; the options only fill
        // an unset one.
        _http.BaseAddress ??= options.BaseAddress;
    }

    public Task<IReadOnlyList<InfoHubFolder>> GetTopLevelFoldersAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubFolder>("folders", cancellationToken);

    public Task<IReadOnlyList<InfoHubFolder>> GetChildFoldersAsync(int parentId, CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubFolder>($"folders/{Id(parentId)}/folders", cancellationToken);

    public Task<IReadOnlyList<InfoHubMetric>> GetMetricsAsync(int folderId, CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubMetric>($"folders/{Id(folderId)}/metrics", cancellationToken);

    public Task<IReadOnlyList<InfoHubEventScheme>> GetEventSchemesAsync(int folderId, CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubEventScheme>($"folders/{Id(folderId)}/events", cancellationToken);

    /// <summary>
    /// MeasureFilter returns either an empty string or a string starting with '?', so this path
    /// carries no other query.
    /// </summary>
    public Task<IReadOnlyList<InfoHubMeasure>> GetMetricMeasuresAsync(int metricId,
        IReadOnlyCollection<InfoHubIntervalType>? intervalTypes = null, IReadOnlyCollection<InfoHubRetrievalType>? retrievalTypes = null,
        CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubMeasure>($"metrics/{Id(metricId)}/measures" + MeasureFilter(intervalTypes, retrievalTypes), cancellationToken);

    public Task<IReadOnlyList<InfoHubMeasure>> GetEventSchemeMeasuresAsync(int eventSchemeId,
        IReadOnlyCollection<InfoHubIntervalType>? intervalTypes = null, IReadOnlyCollection<InfoHubRetrievalType>? retrievalTypes = null,
        CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubMeasure>($"events/{Id(eventSchemeId)}/measures" + MeasureFilter(intervalTypes, retrievalTypes), cancellationToken);

    /// <summary>
    /// Window does not emit its own '?', so the separator is written here.
    /// </summary>
    public Task<IReadOnlyList<InfoHubTagValue>> GetTagDataAsync(int tagId, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubTagValue>($"measures/{Id(tagId)}/data?{Window(start, end)}", cancellationToken);

    public Task<IReadOnlyList<InfoHubMeasureValue>> GetMeasureDataAsync(int measureId, InfoHubMeasureDataScope scope,
        DateTimeOffset start, DateTimeOffset end, InfoHubDataOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Because this method is not async, an unknown scope type throws to the caller directly
        // instead of through the returned Task.
        var path = scope switch
        {
            InfoHubMeasureDataScope.Calendar c => $"measures/{Id(measureId)}/data/calendar/{Id(c.CalendarId)}",
            InfoHubMeasureDataScope.Event e => $"measures/{Id(measureId)}/data/event/{Id(e.EventId)}",
            _ => throw new ArgumentOutOfRangeException(nameof(scope)),
        };
        // Detail starts with '&', so it depends on Window having already opened the query with
        // '?'.
        return GetListAsync<InfoHubMeasureValue>($"{path}?{Window(start, end)}{Detail(options)}", cancellationToken);
    }

    public Task<IReadOnlyList<InfoHubEventOccurrence>> GetEventOccurrencesAsync(int eventSchemeId, DateTimeOffset start, DateTimeOffset end,
        InfoHubDataOptions? options = null, CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubEventOccurrence>($"events/{Id(eventSchemeId)}/periods?{Window(start, end)}{Detail(options)}", cancellationToken);

    /// <summary>
    /// A null query is sent as an empty one. Escaping turns '&amp;', '=' and similar characters
    /// into percent codes, so the text cannot add parameters.
    /// </summary>
    public Task<IReadOnlyList<InfoHubSearchResult>> SearchAsync(string query, CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubSearchResult>("search?query=" + Uri.EscapeDataString(query ?? ""), cancellationToken);

    public Task<IReadOnlyList<InfoHubEnumerationGroup>> GetEnumerationGroupsAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubEnumerationGroup>("enumerationgroups", cancellationToken);

    public Task<IReadOnlyList<InfoHubEnumeration>> GetEnumerationsAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubEnumeration>("enumerations", cancellationToken);

    public Task<IReadOnlyList<InfoHubTimeScheme>> GetTimeSchemesAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubTimeScheme>("timeschemes", cancellationToken);

    public Task<IReadOnlyList<InfoHubChart>> GetChartsAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubChart>("charts", cancellationToken);

    public Task<IReadOnlyList<InfoHubDashboard>> GetDashboardsAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubDashboard>("dashboards", cancellationToken);

    public Task<IReadOnlyList<InfoHubInformationFolder>> GetInformationFoldersAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubInformationFolder>("informationfolders", cancellationToken);

    public Task<IReadOnlyList<InfoHubTemplateFolder>> GetTemplateFoldersAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubTemplateFolder>("templates/folders", cancellationToken);

    public Task<IReadOnlyList<InfoHubTemplateMetric>> GetTemplateMetricsAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubTemplateMetric>("templates/metrics", cancellationToken);

    public Task<IReadOnlyList<InfoHubTemplateMeasure>> GetTemplateMeasuresAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubTemplateMeasure>("templates/measures", cancellationToken);

    public Task<IReadOnlyList<InfoHubTemplateEventScheme>> GetTemplateEventSchemesAsync(CancellationToken cancellationToken = default)
        => GetListAsync<InfoHubTemplateEventScheme>("templates/events", cancellationToken);

    private async Task<IReadOnlyList<T>> GetListAsync<T>(string relative, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Api + relative);
        // Set on each request rather than on DefaultRequestHeaders, so a shared HttpClient's
        // headers stay unchanged.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ServerKeyToken);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Checked before the general success test so that 413 gets its own exception type instead
        // of the generic one.
        if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            throw new InfoHubReadTooLargeException($"InfoHub refused '{relative}' as too large; narrow the time window.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"InfoHub answered {(int)response.StatusCode} {response.StatusCode} for '{relative}'.", null, response.StatusCode);
        // A literal JSON null body becomes an empty list. A body that is not a JSON array fails
        // with a JsonException.
        return await response.Content.ReadFromJsonAsync<List<T>>(Json, cancellationToken).ConfigureAwait(false) ?? new List<T>();
    }

    /// <summary>
    /// Invariant formatting keeps ids as plain digits, with a '-' for negatives, in every culture.
    /// </summary>
    private static string Id(int id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Both bounds are converted to UTC, so "O" writes them with a trailing Z and seven fractional
    /// digits. Escaping encodes the ':' characters.
    /// </summary>
    private static string Window(DateTimeOffset start, DateTimeOffset end) =>
        "start=" + Uri.EscapeDataString(start.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)) +
        "&end=" + Uri.EscapeDataString(end.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));

    /// <summary>
    /// Enums are joined by their ToString names, so two interval types and no retrieval types give
    /// "?intervalTypes=X,Y". Null and empty collections are both omitted.
    /// </summary>
    private static string MeasureFilter(IReadOnlyCollection<InfoHubIntervalType>? intervalTypes, IReadOnlyCollection<InfoHubRetrievalType>? retrievalTypes)
    {
        var query = new List<string>();
        if (intervalTypes is { Count: > 0 })
            query.Add("intervalTypes=" + string.Join(',', intervalTypes));
        if (retrievalTypes is { Count: > 0 })
            query.Add("retrievalTypes=" + string.Join(',', retrievalTypes));
        return query.Count == 0 ? "" : "?" + string.Join('&', query);
    }

    private static string Detail(InfoHubDataOptions? options)
    {
        // A null options argument means InfoHubDataOptions.None, so all four flags are always
        // sent.
        options ??= InfoHubDataOptions.None;
        return $"&attributes={Flag(options.Attributes)}&comments={Flag(options.Comments)}&limits={Flag(options.Limits)}&users={Flag(options.Users)}";
    }

    /// <summary>
    /// Lower-case literals are used because bool.ToString would give "True" and "False".
    /// </summary>
    private static string Flag(bool value) => value ? "true" : "false";

    /// <summary>
    /// A borrowed HttpClient is left open; there is nothing to await either way.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposeHttpClient)
            _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
