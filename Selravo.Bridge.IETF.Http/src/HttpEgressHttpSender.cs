using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// Owns the outbound <see cref="HttpClient"/>, its auth state and the retry loop.
/// </summary>
/// <remarks>
/// <para>
/// <b>Client lifetime.</b> One <see cref="HttpClient"/> is built for the life of the
/// connection and shared by every worker and every subscription. It is disposed
/// only when the connection actually changes, via <see cref="DisposeAsync"/>.
/// Connection pooling, the headers a fresh client would grow, and TLS session
/// resumption all depend on this staying put.
/// </para>
/// <para>
/// <b>Dedicated handler.</b> The client is built on its own <see cref="HttpClientHandler"/>,
/// so a CA, client certificate or egress proxy configured here takes effect for this
/// endpoint only, not for whatever else in the process shares a pooled handler.
/// </para>
/// <para>
/// <b>Disposed when needed.</b> A handler's certificate configuration is read when
/// the connection is established, so switching between client-certificate and
/// ordinary TLS - or changing the CA/proxy/client-certificate/TLS settings at all -
/// requires a new connection. <see cref="EnsureClientAsync"/> detects that by
/// comparing the resolved settings and disposes the old client first.
/// </para>
/// </remarks>
internal sealed class HttpEgressHttpSender : IHttpEgressSender, IAsyncDisposable
{
    private readonly ILogger _log;
    private readonly HttpEgressConnectionTracker? _tracker;

    // SemaphoreSlim(1,1): Monitor is illegal across an await, and this is taken on
    // the cold EnsureClientAsync path, not the per-message SendAsync hot path.
    private readonly SemaphoreSlim _gate = new(1, 1);

    private HttpClient? _client;
    private HttpEgressConnection? _connected;

    // OAuth2 token cache.
    private string? _cachedToken;
    private DateTimeOffset _tokenExpiresAt = DateTimeOffset.MinValue;
    private bool _disposed;

    public HttpEgressHttpSender(ILogger log, HttpEgressConnectionTracker? tracker = null)
    {
        _log = log;
        _tracker = tracker;
    }

    /// <summary>
    /// Sends a whole rowset as <b>one request after another</b>.
    /// </summary>
    /// <remarks>
    /// The connection tracker is told how this ended. HTTP is stateless, so there is
    /// no session to hold open - <c>Reached</c> means a request came back with a 2xx
    /// status, which is the closest HTTP has to a handshake: a misconfigured method or
    /// URL would otherwise exhaust its <c>MaxAttempts</c> and quietly drop every
    /// rowset. The worker then carries on rather than disconnecting.
    /// </remarks>
    public async Task SendAsync(HttpEgressConnection conn, IReadOnlyList<HttpEgressRequest> requests, CancellationToken ct)
    {
        if (requests.Count == 0)
        {
            return;
        }

        try
        {
            HttpClient client = await EnsureClientAsync(conn, ct).ConfigureAwait(false);

            foreach (HttpEgressRequest request in requests)
            {
                ct.ThrowIfCancellationRequested();
                await SendOneAsync(client, conn, request, ct).ConfigureAwait(false);
                _tracker?.Reached();
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _tracker?.Failed(ex, conn.BaseUrl);
            throw;
        }
    }

    private async Task SendOneAsync(HttpClient client, HttpEgressConnection conn, HttpEgressRequest request, CancellationToken ct)
    {
        // The worker owns the whole rowset under an at-least-once cursor advance, so
        // backing off here is what provides backpressure - it stalls the export cursor
        // rather than dropping rows. Exponential, starting at InitialBackoff.
        TimeSpan backoff = conn.InitialBackoff;

        for (int attempt = 1; attempt <= conn.MaxAttempts; attempt++)
        {
            // Built fresh on every attempt: HttpRequestMessage cannot be resent.
            using HttpRequestMessage message = await BuildMessageAsync(conn, request, ct).ConfigureAwait(false);
            using HttpResponseMessage response = await client.SendAsync(message, ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                break;
            }

            // A cached OAuth2 token the endpoint rejects is only a problem once: drop
            // it and retry with a fresh one rather than failing the whole rowset.
            if (response.StatusCode == HttpStatusCode.Unauthorized
                && conn.AuthType == HttpEgressAuthType.OAuth2ClientCredentials
                && attempt == 1
                && attempt < conn.MaxAttempts)
            {
                _tokenExpiresAt = DateTimeOffset.MinValue;
                continue;
            }

            bool retryable = response.StatusCode == HttpStatusCode.TooManyRequests
                          || (int)response.StatusCode >= 500;

            if (!retryable || attempt == conn.MaxAttempts)
            {
                string body = await SafeReadAsync(response, ct).ConfigureAwait(false);
                throw new HttpEgressStatusException(
                    $"HTTP egress {request.Method} {request.Url} failed with {(int)response.StatusCode} " +
                    $"after {attempt} attempt(s){(retryable ? "" : " (not retryable)")}: {body}",
                    response.StatusCode,
                    tokenRequest: false);
            }

            // Honour Retry-After when the endpoint gives one; otherwise back off.
            TimeSpan delay = response.Headers.RetryAfter?.Delta
                          ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : backoff);
            if (delay < TimeSpan.Zero)
            {
                delay = backoff;
            }

            _log.LogWarning(
                "HTTP egress {Method} {Url} returned {Status}; retrying in {Delay} (attempt {Attempt}/{Max}).",
                request.Method, request.Url, (int)response.StatusCode, delay, attempt, conn.MaxAttempts);

            await Task.Delay(delay, ct).ConfigureAwait(false);
            backoff += backoff;
        }
    }

    /// <summary>
    /// Constructs one outbound request: method, URL (auth query parameter), opaque
    /// headers, body, then authentication and signature.
    /// </summary>
    /// <remarks>
    /// Authentication headers are applied <b>last</b>, after the user's arbitrary
    /// headers, and with <c>TryAddWithoutValidation</c> the whole way: an
    /// authorization value is opaque and may legitimately contain characters the
    /// strict header parser rejects, which would throw on every request.
    /// </remarks>
    private async Task<HttpRequestMessage> BuildMessageAsync(HttpEgressConnection conn, HttpEgressRequest request, CancellationToken ct)
    {
        // A query-parameter API key is part of the URL itself.
        string url = request.Url;
        if (conn.AuthType == HttpEgressAuthType.ApiKey
            && !string.IsNullOrWhiteSpace(conn.ApiKeyQueryParam)
            && !string.IsNullOrEmpty(conn.ApiKeyValue))
        {
            char sep = url.Contains('?') ? '&' : '?';
            url += $"{sep}{Uri.EscapeDataString(conn.ApiKeyQueryParam)}={Uri.EscapeDataString(conn.ApiKeyValue)}";
        }

        var message = new HttpRequestMessage(new HttpMethod(request.Method), url)
        {
            Content = new ByteArrayContent(request.Body)
        };

        // Content-Type belongs to the content, not to Headers - HttpRequestMessage has no
        // settable Content-Type header, and an HttpContent that (as here) never had a type
        // assigned carries none. Setting it on the body is what puts it on the wire.
        message.Content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);

        foreach ((string name, string value) in request.Headers)
        {
            message.Headers.TryAddWithoutValidation(name, value);
        }

        await ApplyAuthAsync(message, conn, ct).ConfigureAwait(false);
        ApplySignature(message, conn, request.Body);

        return message;
    }

    private async Task ApplyAuthAsync(HttpRequestMessage message, HttpEgressConnection conn, CancellationToken ct)
    {
        switch (conn.AuthType)
        {
            case HttpEgressAuthType.Bearer:
                if (!string.IsNullOrEmpty(conn.Token))
                {
                    message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + conn.Token);
                }
                break;

            case HttpEgressAuthType.Basic:
                string basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(conn.Username + ":" + conn.Password));
                message.Headers.TryAddWithoutValidation("Authorization", "Basic " + basic);
                break;

            case HttpEgressAuthType.ApiKey:
                if (!string.IsNullOrWhiteSpace(conn.ApiKeyHeader))
                {
                    message.Headers.TryAddWithoutValidation(conn.ApiKeyHeader, conn.ApiKeyValue ?? string.Empty);
                }
                break;

            case HttpEgressAuthType.OAuth2ClientCredentials:
                string token = await GetOAuthTokenAsync(conn, ct).ConfigureAwait(false);
                message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                break;
        }
    }

    /// <summary>
    /// Returns a cached OAuth2 access token, fetching a new one when it is missing or
    /// near expiry.
    /// </summary>
    /// <remarks>
    /// Double-checked under <see cref="_gate"/>: concurrent workers would otherwise
    /// each find an empty cache and fire their own token request, stampeding the
    /// token endpoint on startup or the moment a token lapsed.
    /// </remarks>
    private async Task<string> GetOAuthTokenAsync(HttpEgressConnection conn, CancellationToken ct)
    {
        if (_cachedToken is not null && DateTimeOffset.UtcNow < _tokenExpiresAt)
        {
            return _cachedToken;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_cachedToken is not null && DateTimeOffset.UtcNow < _tokenExpiresAt)
            {
                return _cachedToken;
            }

            (string token, TimeSpan lifetime) = await RequestOAuthTokenAsync(conn, ct).ConfigureAwait(false);

            _cachedToken = token;
            // The lifetime already carries a safety margin, so the token is refreshed
            // before the stated expiry and a request in transit is not rejected.
            _tokenExpiresAt = DateTimeOffset.UtcNow.Add(lifetime);
            return token;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Performs one OAuth 2.0 client-credentials token request.
    /// </summary>
    /// <remarks>
    /// Exposed for the Connection Test button so it can exercise the exact same path
    /// the worker uses - including the form encoding, the response parsing and the
    /// expiry margin. Testing a token endpoint any other way would prove little about
    /// whether Bridge can actually obtain a token.
    /// </remarks>
    internal static async Task<(string Token, TimeSpan Lifetime)> RequestOAuthTokenAsync(
        HttpEgressConnection conn,
        CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = conn.ClientId ?? string.Empty,
            ["client_secret"] = conn.ClientSecret ?? string.Empty
        };

        if (!string.IsNullOrWhiteSpace(conn.Scope))
        {
            form["scope"] = conn.Scope;
        }

        // A fresh client for the token request: it must not inherit the data client's
        // default headers, and shares the data client's timeout.
        using var tokenClient = new HttpClient { Timeout = conn.RequestTimeout };
        using var response = await tokenClient.PostAsync(conn.TokenUrl, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);

        string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpEgressStatusException(
                $"OAuth2 token request to {conn.TokenUrl} failed with {(int)response.StatusCode}: {Truncate(body)}",
                response.StatusCode,
                tokenRequest: true);
        }

        using JsonDocument document = JsonDocument.Parse(body);

        string? token = document.RootElement.TryGetProperty("access_token", out JsonElement tokenElement)
            ? tokenElement.GetString()
            : null;

        if (string.IsNullOrEmpty(token))
        {
            throw new InvalidOperationException("OAuth2 token response carried no access_token.");
        }

        // RFC 6749 makes expires_in optional; five minutes is a safe guess if absent.
        TimeSpan lifetime = document.RootElement.TryGetProperty("expires_in", out JsonElement expiresElement)
            && expiresElement.TryGetInt32(out int seconds)
            ? TimeSpan.FromSeconds(Math.Max(seconds - 60, 30))
            : TimeSpan.FromMinutes(5);

        return (token, lifetime);
    }

    // ------------------------------------------------------------------ client

    /// <summary>
    /// Returns the pooled client, creating it on first use and recreating it only
    /// when the resolved settings change.
    /// </summary>
    /// <remarks>
    /// The hot path takes no lock at all. Only the call that actually has to change
    /// the connection - once per Apply - pays for <see cref="_gate"/>.
    /// </remarks>
    private async Task<HttpClient> EnsureClientAsync(HttpEgressConnection conn, CancellationToken ct)
    {
        if (_client is not null && conn.Equals(_connected))
        {
            return _client;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Re-check: another worker may have rebuilt it while we waited.
            if (_client is not null && conn.Equals(_connected))
            {
                return _client;
            }

            _client?.Dispose();
            _cachedToken = null;
            _tokenExpiresAt = DateTimeOffset.MinValue;

            HttpClientHandler handler = BuildHandler(conn);
            var client = new HttpClient(handler) { Timeout = conn.RequestTimeout };

            // Opaque by design: a type description is JSON, rows are NDJSON, and an
            // upstream with its own negotiation logic should see the wildcard rather
            // than be told Bridge only wants JSON. The per-message Content-Type still
            // says how the body is encoded.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));

            _client = client;
            _connected = conn;
            _log.LogInformation("HTTP egress client opened for {BaseUrl} (auth={Auth}).", conn.BaseUrl, conn.AuthType);

            return _client;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds the dedicated handler for a connection.
    /// </summary>
    /// <remarks>
    /// A fresh <see cref="HttpClientHandler"/> per connection is what makes the CA,
    /// client certificate and proxy configurable at all, but it also opts out of the
    /// shared-handler assumption - so every connection pays for its own connection
    /// pool and TLS context.
    /// </remarks>
    internal static HttpClientHandler BuildHandler(HttpEgressConnection conn)
    {
        var handler = new HttpClientHandler();

        if (!string.IsNullOrWhiteSpace(conn.ClientCertificatePath))
        {
            handler.ClientCertificates.Add(LoadClientCertificate(conn));
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
        }

        if (!string.IsNullOrWhiteSpace(conn.ServerCaCertificatePath))
        {
            X509Certificate2 ca = LoadCaCertificate(conn.ServerCaCertificatePath);
            handler.ServerCertificateCustomValidationCallback = (_, cert, chain, errors) =>
            {
                // The chain as built is already fine (e.g. a public cert): accept it.
                if (errors == SslPolicyErrors.None)
                {
                    return true;
                }

                // The configured CA can only cure chain errors; a host-name mismatch
                // or a missing certificate is never accepted.
                if (errors != SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    return false;
                }

                // Otherwise trust ONLY the configured CA - never the machine's store -
                // so the endpoint must chain to the CA Bridge was handed.
                if (cert is null || chain is null)
                {
                    return false;
                }

                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(ca);
                // No OCSP/CRL fetch: an air-gapped endpoint cannot be reached to check.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(cert);
            };
        }
        else if (conn.IgnoreSslErrors)
        {
            // On-premise only: no CA bundle to validate against, so accept anything.
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        }

        if (!string.IsNullOrWhiteSpace(conn.ProxyUrl))
        {
            var proxy = new WebProxy(conn.ProxyUrl);
            if (!string.IsNullOrWhiteSpace(conn.ProxyUsername))
            {
                proxy.Credentials = new NetworkCredential(conn.ProxyUsername, conn.ProxyPassword ?? string.Empty);
            }

            handler.Proxy = proxy;
            handler.UseProxy = true;
        }

        return handler;
    }

    /// <summary>
    /// Loads the client certificate, and its private key when it is stored
    /// separately.
    /// </summary>
    private static X509Certificate2 LoadClientCertificate(HttpEgressConnection conn)
    {
        string path = conn.ClientCertificatePath!;
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                $"HTTP egress client certificate '{path}' was not found or is not readable by the Bridge service account.");
        }

        // PEM with a separate key: the pair is loaded from PEM and re-imported as
        // PKCS12 so the certificate carries a usable private key.
        if (!string.IsNullOrWhiteSpace(conn.ClientCertificateKeyPath))
        {
            if (!File.Exists(conn.ClientCertificateKeyPath))
            {
                throw new InvalidOperationException(
                    $"HTTP egress client key '{conn.ClientCertificateKeyPath}' was not found or is not readable.");
            }

            using X509Certificate2 combined = X509Certificate2.CreateFromPemFile(path, conn.ClientCertificateKeyPath);
            return X509CertificateLoader.LoadPkcs12(
                combined.Export(X509ContentType.Pfx),
                password: null,
                X509KeyStorageFlags.DefaultKeySet,
                loaderLimits: null);
        }

        return string.IsNullOrEmpty(conn.ClientCertificatePassword)
            ? X509CertificateLoader.LoadPkcs12FromFile(path, password: null)
            : X509CertificateLoader.LoadPkcs12FromFile(path, conn.ClientCertificatePassword);
    }

    private static X509Certificate2 LoadCaCertificate(string path)
    {
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                $"HTTP egress CA certificate '{path}' was not found or is not readable by the Bridge service account.");
        }

        return X509CertificateLoader.LoadCertificateFromFile(path);
    }

    // ---------------------------------------------------------------- signing

    /// <summary>
    /// Adds a body signature, for receivers that require one.
    /// </summary>
    /// <remarks>
    /// The signature input is exactly the body bytes that are sent, and the output
    /// is placed in a dedicated header - never in the body or the query string. That
    /// is the precondition for ever forwarding a third party's signature untouched:
    /// Bridge must not be reading, re-encoding or re-ordering what gets signed.
    /// </remarks>
    private static void ApplySignature(HttpRequestMessage message, HttpEgressConnection conn, byte[] body)
    {
        if (conn.SigningAlgorithm == HttpSigningAlgorithm.None)
        {
            return;
        }

        // A configured algorithm with no secret has nothing to sign with. Failing the
        // whole rowset for that would be worse than sending unsigned - the endpoint
        // will reject it either way.
        if (string.IsNullOrEmpty(conn.SigningSecret))
        {
            return;
        }

        byte[] key = Encoding.UTF8.GetBytes(conn.SigningSecret);
        byte[] signature = conn.SigningAlgorithm == HttpSigningAlgorithm.HmacSha512
            ? HMACSHA512.HashData(key, body)
            : HMACSHA256.HashData(key, body);

        string encoded = conn.SignatureEncoding == HttpSignatureEncoding.Base64
            ? Convert.ToBase64String(signature)
            : Convert.ToHexString(signature).ToLowerInvariant();

        string header = string.IsNullOrWhiteSpace(conn.SignatureHeader) ? "X-Signature" : conn.SignatureHeader;
        message.Headers.TryAddWithoutValidation(header, (conn.SignaturePrefix ?? string.Empty) + encoded);
    }

    // ------------------------------------------------------------------ misc

    private static async Task<string> SafeReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return Truncate(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch
        {
            return "(response body unavailable)";
        }
    }

    private static string Truncate(string s) => s.Length <= 400 ? s : s[..400] + "…";

    public ValueTask DisposeAsync()
    {
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;

        _client?.Dispose();
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }
}
