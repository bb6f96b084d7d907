/*
 * Sends a normalized request to an upstream provider as an HTTP POST and returns either a sequence
 * of Server-Sent Event frames or the whole response body. Both public paths take the same steps in
 * order: create the named "gage-upstream" client, build the message with URL and auth headers,
 * send it, then turn a non-success status into GageUpstreamException before reading the body.
 * Transport failures and timeouts not caused by the caller's token become fallback-eligible
 * exceptions, while HTTP errors are fallback-eligible only for 429 and 5xx. The streaming path
 * also counts event names and keeps the first stop reason for one debug log line after the stream
 * ends.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Forwards a request to a <see cref="GageProvider"/>'s upstream API using an
/// injected <see cref="IHttpClientFactory"/> client (never a directly-instantiated
/// <see cref="HttpClient"/>, per the project's HttpClient pooling rule). Either
/// streams the upstream Server-Sent Events chunk by chunk or returns the full
/// upstream body.
/// Header handling follows <see cref="GageWire"/>: Anthropic takes
/// <c>x-api-key</c> + a fixed <c>anthropic-version</c>; OpenAI-compatible takes
/// <c>Authorization: Bearer</c>.
/// </summary>
internal sealed class HttpClientGageUpstream : IGageUpstream
{
    private readonly IHttpClientFactory _factory;
    private readonly ILogger<HttpClientGageUpstream> _logger;

    public HttpClientGageUpstream(
        IHttpClientFactory factory,
        ILogger<HttpClientGageUpstream> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    /// <summary>
    /// As an async iterator, this sends nothing until enumeration starts, and the response and
    /// reader are disposed when the consumer finishes or stops enumerating. Each non-empty data:
    /// line yields one chunk, paired with the last event: line seen since the previous chunk.
    /// </summary>
    public async IAsyncEnumerable<GageSseChunk> StreamAsync(
        GageUpstreamRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var client = _factory.CreateClient("gage-upstream");
        using var message = BuildRequest(request);

        using var response = await SendRequestAsync(
            client,
            message,
            request.Provider.Id,
            ct);
        // The status is checked before the stream is opened, so an error body becomes part of the
        // exception message and is never parsed as SSE.
        await EnsureSuccessAsync(
            response,
            request.Provider.Id,
            ct);

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        // Counts per event name, so two "content_block_delta" lines log as content_block_delta:2.
        var events = new Dictionary<string, int>();
        var parsed = 0;
        string? stopReason = null;
        string? currentEvent = null;

        // Lines that start with neither event: nor data:, such as blank separators, are ignored,
        // and the loop ends when ReadLineAsync returns null at end of stream.
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                currentEvent = line.Substring("event:".Length).Trim();
                // The name is counted here even when its data line later turns out to be empty and
                // is dropped.
                events[currentEvent] = events.GetValueOrDefault(currentEvent) + 1;
            }
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                var payload = line.Substring("data:".Length);
                // Only one leading space is removed, so "data:  x" forwards " x".
                if (payload.StartsWith(' '))
                    payload = payload.Substring(1);
                // Empty payloads are dropped rather than forwarded, and the pending event name is
                // discarded with them. The OpenAI "[DONE]" sentinel is forwarded: it marks the
                // stream complete.
                if (payload.Length == 0)
                {
                    currentEvent = null;
                    continue;
                }
                parsed += 1;
                // "[DONE]" is not JSON, so it is not parsed. Because ??= is used, the first stop
                // reason found is kept and later ones are ignored.
                if (payload != "[DONE]")
                    stopReason ??= TryExtractStopReason(payload);
                yield return new GageSseChunk(currentEvent, payload);
                // Reset so that a later data line with no event: line of its own gets a null name.
                currentEvent = null;
            }
        }

        // Runs only when the stream is read to the end, not when the consumer stops early or an
        // exception is thrown.
        _logger.LogDebug(
            "Gage upstream stream from '{Provider}' ended: {DataChunks} data chunk(s), " +
            "events=[{Events}]{StopReason}",
            request.Provider.Id,
            parsed,
            string.Join(",", events.Select(kv => $"{kv.Key}:{kv.Value}")),
            stopReason == null ? "" : $", stopReason={stopReason}");
    }

    /// <summary>
    /// Pulls <c>delta.stop_reason</c> out of one SSE payload, tolerating payloads
    /// that are not parseable JSON or don't carry the field.
    /// </summary>
    private static string? TryExtractStopReason(string payload)
    {
        try
        {
            // For example, {"delta":{"stop_reason":"end_turn"}} gives "end_turn"; a JSON null
            // value gives null, so the caller keeps looking in later payloads.
            using var doc = System.Text.Json.JsonDocument.Parse(payload);
            if (doc.RootElement.TryGetProperty("delta", out var delta)
                && delta.TryGetProperty("stop_reason", out var stop)
                && stop.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return stop.GetString();
            }
        }
        catch
        {
            // Not a JSON payload — ignore.
        }
        return null;
    }

    public async Task<string> SendAsync(
        GageUpstreamRequest request,
        CancellationToken ct)
    {
        // Unlike StreamAsync, the whole body is buffered into one string, but the error mapping is
        // the same.
        var client = _factory.CreateClient("gage-upstream");
        using var message = BuildRequest(request);

        using var response = await SendRequestAsync(
            client,
            message,
            request.Provider.Id,
            ct);
        await EnsureSuccessAsync(
            response,
            request.Provider.Id,
            ct);

        return await response.Content.ReadAsStringAsync(ct);
    }

    private static HttpRequestMessage BuildRequest(GageUpstreamRequest request)
    {
        var message = new HttpRequestMessage(
            HttpMethod.Post,
            CombineUrl(
                request.Provider.Endpoint,
                request.Provider.ResolvedUpstreamPath))
        {
            Content = new StringContent(
                request.Body,
                System.Text.Encoding.UTF8,
                "application/json")
        };

        ApplyAuth(message, request.Provider);
        return message;
    }

    private static async Task<HttpResponseMessage> SendRequestAsync(
        HttpClient client,
        HttpRequestMessage message,
        string providerId,
        CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so streaming can read
            // frames as they come in.
            return await client.SendAsync(
                message,
                HttpCompletionOption.ResponseHeadersRead,
                ct);
        }
        catch (HttpRequestException ex)
        {
            throw new GageUpstreamException(
                $"Upstream {providerId} is unreachable: {ex.Message}",
                fallbackEligible: true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation of the caller's own token skips this filter and propagates unchanged;
            // only other cancellations, such as a client timeout, become this exception.
            throw new GageUpstreamException(
                $"Upstream {providerId} timed out.",
                fallbackEligible: true);
        }
    }

    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        string providerId,
        CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        var statusCode = (int)response.StatusCode;
        var responseBody = await SafeReadBodyAsync(response, ct);
        // For example, 429 or 503 gives fallbackEligible true, while 400 or 401 gives false.
        throw new GageUpstreamException(
            $"Upstream {providerId} returned HTTP {statusCode}: " +
            $"{Truncate(responseBody)}",
            fallbackEligible: statusCode == 429 || statusCode >= 500,
            statusCode: statusCode);
    }

    private static async Task<string> SafeReadBodyAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        // A failed body read gives an empty string, so the status-code exception is still thrown
        // instead of the read error.
        try
        {
            return await response.Content.ReadAsStringAsync(ct);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string Truncate(string text)
        => text.Length <= 500 ? text : text[..500];

    private static string CombineUrl(string endpoint, string path)
        => endpoint.TrimEnd('/') + path;

    private static void ApplyAuth(
        HttpRequestMessage message,
        GageProvider provider)
    {
        // Any wire value other than Anthropic falls through to Bearer authorization.
        switch (provider.Wire)
        {
            case GageWire.Anthropic:
                // Adding without validation means the key value is not checked against header
                // format rules before it is sent.
                message.Headers.TryAddWithoutValidation(
                    "x-api-key",
                    provider.ApiKey);
                // Anthropic requires a version header; a fixed modern version
                // keeps caller bodies (which never set it) valid.
                message.Headers.TryAddWithoutValidation(
                    "anthropic-version",
                    "2023-06-01");
                break;
            default:
                message.Headers.TryAddWithoutValidation(
                    "Authorization",
                    $"Bearer {provider.ApiKey}");
                break;
        }
    }
}
