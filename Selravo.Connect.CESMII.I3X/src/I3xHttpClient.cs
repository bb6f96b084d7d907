using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace Selravo.Connect.CESMII.I3X;

/// <summary>
/// The concrete i3X client: a typed <c>HttpClient</c> wrapper speaking the i3X REST API
/// (normative for CONNECT v2.0.1):
/// <code>
///   GET  /info                       → { specVersion, serverVersion, capabilities… }
///   GET  /objects?typeElementId=Tag  → [ I3xObjectInstance ]
///   POST /objects/history            → { results:[{ elementId, success, result:{ values:[VQT] } }] }
///   POST /subscriptions              → { specVersion, result:{ subscriptionId } }   (i3x v1.0 §4.5.4)
///   POST /subscriptions/register     → register items onto the subscription          (i3x v1.0 §4.5.9)
///   POST /subscriptions/stream       → SSE: data-only frames carrying a JSON array   (i3x v1.0 §4.5.5)
/// </code>
/// </summary>
public sealed class I3xHttpClient : II3xClient, IAsyncDisposable
{
    // Shared JSON options: i3X camelCase (the Web defaults).
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ILogger _log;

    public I3xHttpClient(string baseUrl, I3xAuthOptions auth, ILogger log)
    {
        _log = log;
        var handler = new I3xAuthHandler(auth, log);
        // Setup refusal: validate the base URL structurally and record a clear, actionable reason
        // rather than failing obscurely on first I/O.
        Uri.TryCreate(NormalizeBaseUrl(baseUrl), UriKind.Absolute, out var createdBase);
        // A relative string like "server/api" fails TryCreate, and schemes such as ftp or file are
        // also refused; in both cases BaseAddress stays null.
        if (createdBase is null || (createdBase.Scheme is not ("http" or "https")))
        {
            createdBase = null;
            Refusal = $"BaseUrl '{baseUrl}' is not an absolute http or https address.";
        }
        // The client is still built when refused, so callers are expected to check Refusal before
        // issuing requests.
        _http = new HttpClient(handler) { BaseAddress = createdBase };
    }

    /// <summary>Setup refusal reason when the base URL is unusable; <c>null</c> when fine.</summary>
    public string? Refusal { get; }

    /// <summary>
    /// Normalize a server base URL so it carries a trailing slash. Without a trailing slash
    /// <c>HttpClient.GetFromJsonAsync("info")</c> would remove the last path segment (the RFC 3986).
    /// Operator-supplied base URLs commonly omit it.
    /// </summary>
    public static string NormalizeBaseUrl(string baseUrl)
    {
        var trimmed = (baseUrl ?? "").Trim();
        // Empty or null input becomes "/", which is not absolute and so ends up as a refusal in
        // the constructor.
        if (trimmed.Length == 0) return "/";
        return trimmed.EndsWith('/') ? trimmed : trimmed + "/";
    }

    public async Task<I3xServerInfo?> GetInfoAsync(CancellationToken cancellationToken)
    {
        var resp = await _http.GetFromJsonAsync<I3xSuccessResponse<I3xServerInfo>>("info", Json, cancellationToken).ConfigureAwait(false);
        return resp?.Result;
    }

    public async Task<IReadOnlyList<I3xObjectInstance>> ListObjectsAsync(
        string? typeElementId, string? namespaceUri, CancellationToken cancellationToken)
    {
        var query = new List<string>();
        // Blank filters are left out entirely rather than sent as empty parameters; values are
        // escaped so spaces or ampersands stay inside one parameter.
        if (!string.IsNullOrWhiteSpace(typeElementId)) query.Add($"typeElementId={Uri.EscapeDataString(typeElementId)}");
        if (!string.IsNullOrWhiteSpace(namespaceUri)) query.Add($"namespaceUri={Uri.EscapeDataString(namespaceUri)}");
        var path = query.Count > 0 ? "objects?" + string.Join('&', query) : "objects";
        var resp = await _http.GetFromJsonAsync<I3xSuccessResponse<List<I3xObjectInstance>>>(path, Json, cancellationToken).ConfigureAwait(false);
        // A null body or null result gives an empty list instead of null.
        return resp?.Result ?? [];
    }

    public async Task<IReadOnlyList<I3xVqt>> GetHistoryAsync(string elementId, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken)
    {
        var request = new I3xGetObjectHistoryRequest
        {
            ElementIds = [elementId],
            StartTime = Iso(startUtc),
            EndTime = Iso(endUtc),
            MaxDepth = 1, // opaque-tag value read only (no attribute/element expansion)
        };
        using var resp = await _http.PostAsJsonAsync("objects/history", request, Json, cancellationToken).ConfigureAwait(false);
        // Non-success status codes throw HttpRequestException here, before the body is parsed.
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<I3xBulkResponse<I3xHistoricalValueResult>>(Json, cancellationToken).ConfigureAwait(false);
        // Prefers a successful result for the requested id; otherwise falls back to the first
        // result, which may be a failed one, so callers can get an empty list either way.
        var entry = body?.Results?.FirstOrDefault(r => r.Success && r.ElementId == elementId) ?? body?.Results?.FirstOrDefault();
        return entry?.Result?.Values ?? [];
    }

    public async Task<I3xVqt?> GetCurrentValueAsync(string elementId, CancellationToken cancellationToken)
    {
        var request = new I3xGetObjectValueRequest { ElementIds = [elementId], MaxDepth = 1 // no attribute/element expansion (i3x v1.0 §4.3.6)
        };
        using var resp = await _http.PostAsJsonAsync("objects/value", request, Json, cancellationToken).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<I3xBulkResponse<I3xCurrentValueResult>>(Json, cancellationToken).ConfigureAwait(false);
        // Same fallback as history: a matching success first, else whatever the first result
        // holds; null when no result carries a value.
        var cur = body?.Results?.FirstOrDefault(x => x.Success && x.ElementId == elementId)?.Result ?? body?.Results?.FirstOrDefault()?.Result;
        return cur is null ? null : new I3xVqt { Value = cur.Value, Quality = cur.Quality, Timestamp = cur.Timestamp };
    }

    public async Task<string> CreateSubscriptionAsync(string clientId, string displayName, CancellationToken cancellationToken)
    {
        var body = new I3xCreateSubscriptionRequest { ClientId = clientId, DisplayName = displayName };
        using var resp = await _http.PostAsJsonAsync("subscriptions", body, Json, cancellationToken).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var parsed = await resp.Content.ReadFromJsonAsync<I3xSuccessResponse<I3xCreateSubscriptionResponse>>(Json, cancellationToken).ConfigureAwait(false);
        // A reply lacking an id is treated as a failure, because later register and stream calls
        // cannot work without one.
        return parsed?.Result?.SubscriptionId
               ?? throw new InvalidOperationException("i3X CreateSubscription returned no subscription id.");
    }

    public async Task RegisterItemsAsync(string clientId, string subscriptionId, IReadOnlyList<string> elementIds, CancellationToken cancellationToken)
    {
        // The ids are copied into a new list so the request does not hold the caller's collection.
        var body = new I3xRegisterItemsRequest { ClientId = clientId, SubscriptionId = subscriptionId, ElementIds = elementIds.ToList(), MaxDepth = 1 }; // no attribute/element expansion (i3x v1.0 §4.5.9)
        using var resp = await _http.PostAsJsonAsync("subscriptions/register", body, Json, cancellationToken).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
    }

    public async IAsyncEnumerable<I3xSyncUpdateEntry> StreamAsync(
        string clientId, string subscriptionId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var request = new I3xStreamRequest { ClientId = clientId, SubscriptionId = subscriptionId };
        using var message = new HttpRequestMessage(HttpMethod.Post, "subscriptions/stream")
        {
            Content = JsonContent.Create(request, options: Json),
        };
        // ResponseHeadersRead returns once headers arrive, so the open-ended event body is read
        // incrementally instead of being buffered in full.
        using var resp = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Explicit UTF-8, BOM-tolerant: policy servers may emit a BOM, and the ambient culture must not
        // substitute a locale-specific codepage for the stream.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        // i3X CONNECT uses data-ONLY framing: events carry no event:/id: tags (i3x v1.0 §4.5.5).
        // Each "data:" line is parsed on its own as a JSON array of SyncUpdateEntry documents;
        // other lines are skipped.
        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            // A null line means the server closed the stream; the enumeration ends normally rather
            // than throwing.
            if (line is null) break;
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // Drops the five-character "data:" prefix and trims, so "data: [..]" and "data:[..]"
            // both yield the same JSON text.
            var payload = line.AsSpan(5).Trim().ToString();
            if (payload.Length == 0) continue;
            I3xSyncUpdateEntry[]? frame = null;
            try
            {
                frame = System.Text.Json.JsonSerializer.Deserialize<I3xSyncUpdateEntry[]>(payload, Json);
            }
            catch (System.Text.Json.JsonException parseError)
            {
                // A malformed frame is logged and skipped so one bad line does not end the whole
                // live stream; frame stays null and the loop moves on.
                _log.LogWarning(parseError, "i3X stream: could not parse SSE data line; skipping.");
            }
            if (frame is null) continue;
            // One frame can carry several entries; each is yielded separately, and an empty array
            // yields nothing.
            foreach (var entry in frame) yield return entry;
        }
    }

    /// <summary>
    /// SpecifyKind relabels without converting, so a local or unspecified time is sent as if it
    /// were already UTC. Example: 2024-05-01 08:30:00 becomes "2024-05-01T08:30:00.000Z".
    /// </summary>
    private static string Iso(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    public ValueTask DisposeAsync()
    {
        // Disposing the HttpClient also disposes the auth handler it was built with.
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
