using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

/// <summary>
/// The Snowpipe Streaming client. Talks to the REST API over a raw HttpClient:
/// <code>
///   GET  https://{account}.snowflakecomputing.com/v2/streaming/hostname
///   PUT  https://{ingest-host}/v2/streaming/databases/{db}/schemas/{sch}/pipes/{pipe}/channels/{channel}
///   POST https://{ingest-host}/v2/streaming/data/databases/{db}/schemas/{sch}/pipes/{pipe}
///        /channels/{channel}/rows?continuationToken=…      (Content-Type: application/x-ndjson)
/// </code>
/// The hostname call carries a KEYPAIR_JWT; the channel calls carry a scoped OAUTH token obtained through
/// <see cref="SnowflakeJwtProvider"/>.
/// </summary>
/// <remarks>
/// The hostname discovery response is read tolerantly: a JSON string or a <c>{"hostname": "…"}</c> object.
/// Disposing the client also disposes its <see cref="HttpClient"/>.
/// </remarks>
internal sealed class SnowpipeRestClient : ISnowpipeClient
{
    /// <summary>
    /// The Snowflake API caps a single append payload at 4 MB; ingest in 3 MB slices to keep headroom for the
    /// request framing.
    /// </summary>
    private const int MaxPayloadBytes = 3 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly ILogger _log;

    /// <summary>Cached JWT signer, bound to one (account, user, key) triple - rebuilt when the triple changes.</summary>
    private SnowflakeJwtProvider? _jwt;

    /// <summary>The settings the client is currently connected with (for reconnect-on-change).</summary>
    private SnowpipeConnectionSettings? _connected;

    /// <summary>The ingest host discovered for the current account.</summary>
    private string? _ingestHost;

    /// <summary>Open channels keyed by channel name. Guarded by its own lock.</summary>
    private readonly Dictionary<string, ChannelState> _channels = new(StringComparer.Ordinal);

    /// <summary>Serialises connection setup and channel opening so two batches do not race to open the same channel.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private bool _disposed;

    /// <param name="log">Instance logger.</param>
    /// <param name="http">An <see cref="HttpClient"/> to use (tests inject one over a fake handler).</param>
    public SnowpipeRestClient(ILogger log, HttpClient? http = null)
    {
        _log = log;
        _http = http ?? new HttpClient();
    }

    /// <inheritdoc />
    public async Task AppendRowsAsync(SnowpipeConnectionSettings connection, IReadOnlyList<SnowpipeRow> rows,
        CancellationToken ct)
    {
        // An empty batch returns before any network call, so it never triggers hostname discovery
        // or a channel open.
        if (rows.Count == 0)
        {
            return;
        }

        // One linked source bounds the whole batch, not each request: with a 30 second timeout,
        // discovery, channel opens and every chunk together share those 30 seconds, and cancelling
        // the caller's token still stops everything.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(connection.RequestTimeout);   // covers the hostname discovery + channel open + every append
        var callCt = timeout.Token;

        await EnsureConnectionAsync(connection, callCt).ConfigureAwait(false);

        // A batch is grouped by channel (its continuation token is per-channel) then sliced so no single append
        // exceeds the API's 4 MB payload cap.
        foreach (var channelRows in rows.GroupBy(r => r.ChannelName, StringComparer.Ordinal))
        {
            // Chunks of one channel go out strictly in order because each append needs the
            // continuation token returned by the previous one.
            foreach (var chunk in Chunk(channelRows))
            {
                await AppendChunkAsync(connection, channelRows.Key, chunk, callCt).ConfigureAwait(false);
            }
        }
    }

    /// <summary>POSTs one chunk of rows to a channel, advancing its continuation token - re-opening once on a 400/401/409.</summary>
    private async Task AppendChunkAsync(SnowpipeConnectionSettings conn, string channelName,
        List<byte[]> chunk, CancellationToken ct)
    {
        // At most two attempts: a 400/401/409 (typically a stale continuation token) re-opens the channel and retries.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Fetched inside the loop so the retry picks up the channel re-opened after the cache
            // entry was removed below.
            var channel = await GetOrOpenChannelAsync(conn, channelName, ct).ConfigureAwait(false);

            // Only the continuation token in the query and each path segment are escaped, so a
            // channel name with slashes or spaces stays a single path segment.
            var url = $"https://{_ingestHost}/v2/streaming/data/databases/{Escape(conn.Database)}/schemas/" +
                      $"{Escape(conn.Schema)}/pipes/{Escape(conn.Pipe)}/channels/{Escape(channelName)}/rows" +
                      $"?continuationToken={Uri.EscapeDataString(channel.ContinuationToken)}";

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            // The body is built once per attempt; a retry rebuilds it because the previous request
            // and content were disposed at the end of the iteration.
            using var content = new ByteArrayContent(BuildNdjson(chunk));
            content.Headers.TryAddWithoutValidation("Content-Type", "application/x-ndjson");
            request.Content = content;
            await AuthorizeAsync(request, conn, ct).ConfigureAwait(false);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check so that both success parsing and error
            // messages can use it.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                // Snowflake returns the continuation token to use for the *next* append; tracking it locally is what
                // lets a batch continue without a round trip.
                channel.ContinuationToken = ReadStringField(body, "next_continuation_token") ?? channel.ContinuationToken;
                return;
            }

            var stale = response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                                            or HttpStatusCode.Conflict;
            // Only the first attempt retries; a second 400/401/409 falls through to the exception,
            // so a persistent rejection cannot loop.
            if (stale && attempt == 0)
            {
                _log.LogWarning("Snowpipe append to channel '{Channel}' returned {Status}; re-opening the channel " +
                                "and retrying once. Response: {Body}",
                    channelName, (int)response.StatusCode, Truncate(body));
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A JWT-expiry symptom - force a fresh token for the retry.
                    _jwt?.InvalidateCachedToken();
                }
                // Dropping the cache entry forces GetOrOpenChannelAsync to PUT the channel again
                // and obtain a fresh continuation token.
                lock (_channels)
                {
                    _channels.Remove(channelName);
                }
                continue;
            }

            throw new InvalidOperationException(
                $"Snowpipe append to channel '{channelName}' failed ({(int)response.StatusCode}): {Truncate(body)}");
        }
    }

    /// <summary>Returns the cached channel for <paramref name="channelName"/>, opening it against the pipe first if needed.</summary>
    private async Task<ChannelState> GetOrOpenChannelAsync(SnowpipeConnectionSettings conn, string channelName,
        CancellationToken ct)
    {
        // Fast path without the semaphore; a hit here costs only the dictionary lock.
        lock (_channels)
        {
            if (_channels.TryGetValue(channelName, out var cached))
            {
                return cached;
            }
        }

        // The semaphore is also held by EnsureConnectionAsync, so a channel never opens while the
        // ingest host or JWT signer is being replaced.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (_channels)   // re-check: another caller may have opened it while we waited
            {
                if (_channels.TryGetValue(channelName, out var cached))
                {
                    return cached;
                }
            }

            var url = $"https://{_ingestHost}/v2/streaming/databases/{Escape(conn.Database)}/schemas/" +
                      $"{Escape(conn.Schema)}/pipes/{Escape(conn.Pipe)}/channels/{Escape(channelName)}";

            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            // The open request sends an empty JSON object as its body.
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            await AuthorizeAsync(request, conn, ct).ConfigureAwait(false);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Snowpipe open-channel '{channelName}' failed ({(int)response.StatusCode}). Confirm the pipe " +
                    $"'{conn.Database}.{conn.Schema}.{conn.Pipe}' exists and the user can write to it. Response: {Truncate(body)}");
            }

            // A channel without a continuation token cannot accept appends, so opening fails
            // rather than caching an unusable state.
            var token = ReadStringField(body, "next_continuation_token")
                        ?? throw new InvalidOperationException(
                            $"Snowpipe open-channel '{channelName}' returned no continuation token: {Truncate(body)}");

            var state = new ChannelState
            {
                ContinuationToken = token,
                LastCommittedOffsetToken = ReadStringField(body, "last_committed_offset_token"),
            };
            // The state is published only after a successful open, so a failed open leaves no
            // entry and the next call tries again.
            lock (_channels)
            {
                _channels[channelName] = state;
            }
            _log.LogInformation("Snowpipe channel '{Channel}' open on {Host} (last committed offset: {Offset}).",
                channelName, _ingestHost, state.LastCommittedOffsetToken ?? "none");
            return state;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds the JWT signer for the configured (account, user, key) triple when it changes, and resolves the ingest
    /// host. Cheap no-op on the hot path once connected; a changed connection clears the host and channel caches and
    /// re-runs discovery (the connection-card reconnect path).
    /// </summary>
    /// <remarks>
    /// <paramref name="conn"/> is re-checked under <c>_gate</c>, so a settings change arriving while an append
    /// waits reconnects against the new values.
    /// </remarks>
    internal async Task EnsureConnectionAsync(SnowpipeConnectionSettings conn, CancellationToken ct)
    {
        // Unlocked fast path; the same test repeats under the gate because another caller may
        // reconnect in between.
        if (_jwt is not null && _ingestHost is not null && conn.Equals(_connected))
        {
            return;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked under the gate so a connect cannot start on a disposed client.
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_jwt is not null && _ingestHost is not null && conn.Equals(_connected))
            {
                return;   // another caller connected while we waited for the gate
            }

            // No key text may reach a log - only the typed, key-free detail and the file path.
            if (conn.PrivateKeyFileError is { } fileError)
            {
                throw new SnowflakePrivateKeyFormatException(fileError, null);
            }

            // The old signer is disposed and channels are cleared before the new signer is built,
            // so no cached channel outlives the connection it was opened on.
            _connected = null;
            _jwt?.Dispose();
            lock (_channels)
            {
                _channels.Clear();   // channels are account-scoped - a different account needs fresh continuation tokens
            }
            _jwt = new SnowflakeJwtProvider(conn.AccountIdentifier, conn.User, conn.PrivateKeyPem, conn.PrivateKeyPassphrase);

            var controlHost = ControlHost(conn.AccountIdentifier);
            // _ingestHost and _connected are assigned only after discovery succeeds; if it throws,
            // the fast path stays closed and the next call retries the whole connect.
            var ingestHost = await DiscoverIngestHostAsync(controlHost, ct).ConfigureAwait(false);
            _ingestHost = ingestHost;
            _connected = conn;
            _log.LogInformation("Snowpipe Streaming connected: control host {Control}, ingest host {Ingest}, pipe {Db}.{Schema}.{Pipe}.",
                controlHost, _ingestHost, conn.Database, conn.Schema, conn.Pipe);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs a hostname discovery even when the connection is already current (used on a settings reload, where
    /// "apply" must re-authenticate rather than trust a cache). A changed connection is handled by reconnecting
    /// instead; a fresh connect already proved the credentials, so it is not repeated.
    /// </summary>
    internal async Task VerifyAsync(SnowpipeConnectionSettings conn, CancellationToken ct)
    {
        // Computed before EnsureConnectionAsync, because that call makes the connection current
        // and would hide whether a connect just happened.
        var freshConnect = _jwt is null || _ingestHost is null || !conn.Equals(_connected);
        await EnsureConnectionAsync(conn, ct).ConfigureAwait(false);
        if (freshConnect)
        {
            return;
        }

        // The discovered host is discarded; this call only proves that the credentials still work.
        await DiscoverIngestHostAsync(ControlHost(conn.AccountIdentifier), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Calls the control-host hostname endpoint to learn which host serves streaming ingest for this account. Also
    /// the cheapest real credential check available without a pipe - it runs at connect, on a settings reload
    /// (<see cref="VerifyAsync"/>) and on the Settings pane's Connection check.
    /// </summary>
    private async Task<string> DiscoverIngestHostAsync(string controlHost, CancellationToken ct)
    {
        var url = $"https://{controlHost}/v2/streaming/hostname";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Uses the key-pair JWT directly, since no ingest host is known yet to scope an OAUTH
        // token to.
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_jwt!.CreateJwt()}");
        request.Headers.TryAddWithoutValidation("X-Snowflake-Authorization-Token-Type", "KEYPAIR_JWT");

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new SnowpipeHostnameDiscoveryException(
                $"Snowpipe hostname discovery failed ({(int)response.StatusCode}). This is usually a key-pair " +
                $"problem: confirm the account identifier and user are correct and the public key is registered " +
                $"with ALTER USER … SET RSA_PUBLIC_KEY. Issuer presented: {_jwt.Issuer}. Response: {Truncate(body)}",
                response.StatusCode);
        }

        // The host comes back either as a bare JSON string or wrapped in {"hostname": …}.
        return ReadStringField(body, "hostname")?.Trim() ?? body.Trim().Trim('"');
    }

    /// <summary>Issues (or reuses) a scoped token for the ingest host and attaches it as an OAUTH bearer token.</summary>
    private async Task AuthorizeAsync(HttpRequestMessage request, SnowpipeConnectionSettings conn, CancellationToken ct)
    {
        // The ingest host must already be known, so this runs only after EnsureConnectionAsync.
        var token = await _jwt!.GetScopedTokenAsync(_http, ControlHost(conn.AccountIdentifier), _ingestHost!, ct)
            .ConfigureAwait(false);
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        request.Headers.TryAddWithoutValidation("X-Snowflake-Authorization-Token-Type", "OAUTH");
    }

    private static string ControlHost(string accountIdentifier)
        => $"{accountIdentifier}.snowflakecomputing.com";

    /// <summary>Splits rows into chunks each within <see cref="MaxPayloadBytes"/>; a single oversized row gets its own chunk.</summary>
    private static IEnumerable<List<byte[]>> Chunk(IEnumerable<SnowpipeRow> rows)
    {
        var current = new List<byte[]>();
        var size = 0;
        foreach (var row in rows)
        {
            // Each row is counted with one extra byte for its newline; with a 3 MB limit, rows of
            // 1,048,575 bytes fit three to a chunk (3 × 1,048,576).
            var rowSize = row.Json.Length + 1;
            // The Count test keeps a first row larger than the limit in a chunk of its own instead
            // of yielding an empty chunk.
            if (current.Count > 0 && size + rowSize > MaxPayloadBytes)
            {
                yield return current;
                current = new List<byte[]>();
                size = 0;
            }
            current.Add(row.Json);
            size += rowSize;
        }
        if (current.Count > 0)
        {
            yield return current;
        }
    }

    /// <summary>Joins already-serialised rows into NDJSON - one JSON object per line, trailing newline included.</summary>
    private static byte[] BuildNdjson(List<byte[]> lines)
    {
        // The buffer is sized exactly: each line plus one newline byte, the same count Chunk uses.
        var total = lines.Sum(l => l.Length + 1);
        var payload = new byte[total];
        var offset = 0;
        foreach (var line in lines)
        {
            line.CopyTo(payload, offset);
            offset += line.Length;
            payload[offset++] = (byte)'\n';
        }
        return payload;
    }

    /// <summary>
    /// Returns null for non-JSON, a non-object root, a missing field or a non-string value, so
    /// callers can fall back with ??.
    /// </summary>
    private static string? ReadStringField(string json, string field)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty(field, out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Escape(string segment) => Uri.EscapeDataString(segment);

    /// <summary>
    /// Caps response bodies at 400 characters in logs and exception messages.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 400 ? s : s[..400] + "…";

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // A second dispose is a no-op, so the HttpClient and semaphore are released only once.
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }
        _disposed = true;
        _jwt?.Dispose();
        _http.Dispose();
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>A channel opened against the pipe and the continuation token to thread through the next append.</summary>
    private sealed class ChannelState
    {
        public required string ContinuationToken { get; set; }
        public string? LastCommittedOffsetToken { get; init; }
    }
}
