/*
 * Talks to PI Web API over HTTP with JSON bodies. Every request goes through SendAsync, which
 * builds a fresh message per attempt, adds Basic or bearer authorization and, in bearer mode,
 * retries once after a 401. GetJsonAsync adds the status check and parsing on top. Point paths are
 * mapped to WebIds through a case-insensitive cache that both browsing and path lookups fill, so
 * recorded reads and update registration for a known point skip the lookup. Stream polling turns
 * expired-marker answers into PiMarkerExpiredException, which the caller's loop handles by
 * registering again.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// The PI Web API client over HTTPS:
/// <code>
///   GET  system                                 → { ProductVersion }
///   GET  dataservers                            → { Items:[{ WebId }] }
///   GET  dataservers/{webId}/points?nameFilter= → { Items:[{ WebId, Name, Path, Descriptor, EngineeringUnits }] }
///   GET  points?path=                           → { WebId }
///   GET  streams/{webId}/recorded?startTime=&amp;endTime= → { Items:[TVQ] }
///   POST streams/{webId}/updates                → { LatestMarker }
///   GET  streams/updates/{marker}               → { Events:[TVQ], LatestMarker }
/// </code>
/// Basic or client-credentials bearer authentication per <see cref="PiSystemOptions.AuthMode"/>;
/// a bearer token refused with 401 is fetched again once.
/// </summary>
public sealed class PiWebApiHttpClient : IPiWebApiClient
{
    private readonly PiSystemOptions _settings;
    private readonly ILogger _log;
    private readonly HttpClient _http;
    private readonly PiBearerTokenProvider? _tokens;
    /// <summary>
    /// Entries are added or overwritten here but never removed, and paths differing only in case
    /// share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _webIdByPath = new(StringComparer.OrdinalIgnoreCase);

    public PiWebApiHttpClient(PiSystemOptions settings, ILogger log)
    {
        _settings = settings;
        _log = log;
        var handler = new HttpClientHandler();
        // With TrustServerCertificate set, any server certificate is accepted.
        if (settings.TrustServerCertificate)
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        var baseUrl = (settings.BaseUrl ?? "").Trim();
        _http = new HttpClient(handler)
        {
            BaseAddress = Uri.TryCreate(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/", UriKind.Absolute, out var b) ? b : null,
            Timeout = settings.RequestTimeout,
        };
        // The token provider shares this HttpClient, with its handler and timeout. Missing
        // settings are passed as empty strings.
        if (settings.AuthMode == PiAuthMode.Bearer)
            _tokens = new PiBearerTokenProvider(_http, settings.TokenEndpoint ?? "", settings.ClientId ?? "", settings.ClientSecret ?? "", settings.Scope, log);
    }

    public async Task<PiWebApiServerInfo> GetServerInfoAsync(CancellationToken cancellationToken)
    {
        using var doc = await GetJsonAsync("system", cancellationToken).ConfigureAwait(false);
        return new PiWebApiServerInfo(Text(doc.RootElement, "ProductVersion"));
    }

    public async Task<IReadOnlyList<PiTag>> BrowsePointsAsync(string nameFilter, CancellationToken cancellationToken)
    {
        var tags = new List<PiTag>();
        using var servers = await GetJsonAsync("dataservers", cancellationToken).ConfigureAwait(false);
        foreach (var server in Items(servers.RootElement))
        {
            // Each data server is queried with maxCount=10000, and the points of all servers are
            // concatenated. A blank filter is left out, so the server applies none.
            var query = "dataservers/" + Uri.EscapeDataString(Text(server, "WebId")) + "/points?maxCount=10000";
            if (!string.IsNullOrWhiteSpace(nameFilter))
                query += "&nameFilter=" + Uri.EscapeDataString(nameFilter);
            using var points = await GetJsonAsync(query, cancellationToken).ConfigureAwait(false);
            foreach (var point in Items(points.RootElement))
            {
                var tag = new PiTag(Text(point, "WebId"), Text(point, "Path"), Text(point, "Name"),
                    Text(point, "Descriptor"), Text(point, "EngineeringUnits"));
                // Browsing warms the WebId cache, and a later point with the same path overwrites
                // the earlier entry.
                _webIdByPath[tag.Path] = tag.WebId;
                tags.Add(tag);
            }
        }
        return tags;
    }

    public async Task<IReadOnlyList<PiTvq>> GetRecordedAsync(string path, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken)
    {
        var webId = await ResolveWebIdAsync(path, cancellationToken).ConfigureAwait(false);
        // At most 150000 values per call. Both bounds are sent as UTC ISO text with seven
        // fractional digits.
        using var doc = await GetJsonAsync(
            "streams/" + Uri.EscapeDataString(webId) + "/recorded?maxCount=150000&startTime=" + Uri.EscapeDataString(Iso(startUtc)) +
            "&endTime=" + Uri.EscapeDataString(Iso(endUtc)), cancellationToken).ConfigureAwait(false);
        return Items(doc.RootElement).Select(ReadTvq).ToList();
    }

    public async Task<PiWebId> RegisterStreamUpdatesAsync(string path, CancellationToken cancellationToken)
    {
        var webId = await ResolveWebIdAsync(path, cancellationToken).ConfigureAwait(false);
        // Passed as a factory because a request message cannot be sent twice, so the 401 retry
        // needs a new one.
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, "streams/" + Uri.EscapeDataString(webId) + "/updates"),
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // The marker is empty if the response carries no string LatestMarker.
        return new PiWebId(webId, Text(doc.RootElement, "LatestMarker"));
    }

    public async Task<PiStreamUpdatesPage> PollStreamUpdatesAsync(string marker, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "streams/updates/" + Uri.EscapeDataString(marker)),
            cancellationToken).ConfigureAwait(false);
        // The body is read before the status check because detecting an expired marker inspects
        // its text.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // An expired or unknown marker is answered as a missing resource, or as a bad request naming the marker.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone
            || (response.StatusCode == HttpStatusCode.BadRequest && body.Contains("marker", StringComparison.OrdinalIgnoreCase)))
            throw new PiMarkerExpiredException($"Stream-updates marker has expired ({(int)response.StatusCode}): {Trim(body)}");
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        using var doc = JsonDocument.Parse(body);
        var events = doc.RootElement.TryGetProperty("Events", out var e) && e.ValueKind == JsonValueKind.Array
            ? e.EnumerateArray().Select(ReadTvq).ToList()
            : new List<PiTvq>();
        var next = Text(doc.RootElement, "LatestMarker");
        // A missing marker keeps the current one, so the next poll repeats it rather than sending
        // an empty segment.
        return new PiStreamUpdatesPage(events, next.Length == 0 ? marker : next);
    }

    private async Task<string> ResolveWebIdAsync(string path, CancellationToken cancellationToken)
    {
        if (_webIdByPath.TryGetValue(path, out var cached))
            return cached;
        using var doc = await GetJsonAsync("points?path=" + Uri.EscapeDataString(path), cancellationToken).ConfigureAwait(false);
        var webId = Text(doc.RootElement, "WebId");
        // A missing or non-string WebId counts as not found, and nothing is cached for it.
        if (webId.Length == 0)
            throw new InvalidOperationException($"PI Web API returned no WebId for point '{path}'.");
        _webIdByPath[path] = webId;
        return webId;
    }

    private async Task<JsonDocument> GetJsonAsync(string relative, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, relative), cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The response is parsed from a string, so the JsonDocument outlives the disposed
        // response.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Sends with the configured credentials; a 401 on a bearer token drops the token and tries once more.</summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> build, CancellationToken cancellationToken)
    {
        if (_http.BaseAddress is null)
            throw new InvalidOperationException($"Base URL '{_settings.BaseUrl}' is not an absolute address.");

        // Runs at most twice: the second attempt happens only after a 401 in bearer mode.
        for (var attempt = 0; ; attempt++)
        {
            var request = build();
            await AuthorizeAsync(request, cancellationToken).ConfigureAwait(false);
            var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // In Basic mode a 401 is returned as is, and EnsureSuccessAsync then turns it into an
            // HttpRequestException.
            if (response.StatusCode == HttpStatusCode.Unauthorized && _tokens is not null && attempt == 0)
            {
                response.Dispose();
                _tokens.Invalidate();
                continue;
            }
            return response;
        }
    }

    private async Task AuthorizeAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Basic credentials are encoded as UTF-8 "user:password" in Base64 on each request. In
        // bearer mode a null token leaves the request without an Authorization header.
        if (_settings.AuthMode == PiAuthMode.Basic)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_settings.Username}:{_settings.Password}")));
        }
        else if (_tokens is not null && await _tokens.GetTokenAsync(cancellationToken).ConfigureAwait(false) is { } token)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The body is cut to 300 characters, and the status code is kept on the exception for
        // failure classification.
        throw new HttpRequestException($"PI Web API answered {(int)response.StatusCode} {response.StatusCode}: {Trim(body)}", null, response.StatusCode);
    }

    /// <summary>One PI value: a number, text, boolean, or a Digital State object <c>{ Name, Value, IsSystem }</c>.</summary>
    private static PiTvq ReadTvq(JsonElement item)
    {
        object? value = null;
        if (item.TryGetProperty("Value", out var v))
        {
            // Numbers are always read as double. Arrays, null and other kinds become a null value.
            value = v.ValueKind switch
            {
                JsonValueKind.Number => v.GetDouble(),
                JsonValueKind.String => v.GetString(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Object => new PiDigitalState(Text(v, "Name"), v.TryGetProperty("IsSystem", out var s) && s.ValueKind == JsonValueKind.True),
                _ => null,
            };
        }
        // An absent Good flag means good, while absent Questionable and Substituted mean false. A
        // present flag is true only for JSON true.
        return new PiTvq(Text(item, "Timestamp"), value, Flag(item, "Good", true), Flag(item, "Questionable", false), Flag(item, "Substituted", false));
    }

    /// <summary>
    /// A missing or non-array Items yields no elements instead of throwing.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement root) =>
        root.TryGetProperty("Items", out var items) && items.ValueKind == JsonValueKind.Array ? items.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Non-string values, numbers included, read as an empty string.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    private static bool Flag(JsonElement element, string name, bool absent) =>
        element.TryGetProperty(name, out var p) ? p.ValueKind == JsonValueKind.True : absent;

    /// <summary>
    /// SpecifyKind relabels without converting, so a Local value of 10:30 is sent as 10:30Z.
    /// </summary>
    private static string Iso(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    private static string Trim(string body) => body.Length > 300 ? body[..300] : body;

    public ValueTask DisposeAsync()
    {
        // Disposing the client also disposes the handler it was built with, which the token
        // provider shares.
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
