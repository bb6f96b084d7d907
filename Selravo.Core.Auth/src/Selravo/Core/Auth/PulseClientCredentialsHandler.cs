namespace Selravo.Core.Auth;

using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;
using Microsoft.Extensions.Logging;

/// <summary>
/// Puts a Pulse access token on every request it passes on, obtained with the OAuth 2 client-credentials
/// grant from Pulse's <c>/auth/token</c> and kept until shortly before it expires.
/// </summary>
/// <remarks>
/// The sign-in is resolved again on every token request, so a handler built over a resolve callback
/// follows the live settings. No token is sent for <see cref="ConnectionAuthResult.None"/>; a
/// <see cref="ConnectionAuthResult.Fault"/>, and a token request that fails, surface as a
/// <see cref="ConnectionAuthException"/> whose message names the endpoint and what to fix.
/// </remarks>
public class PulseClientCredentialsHandler : DelegatingHandler
{
    /// <summary>A token is renewed this long before it expires.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

    /// <summary>The lifetime assumed when Pulse's answer gives none.</summary>
    private static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(5);

    private readonly Func<ConnectionAuthResult> _resolve;
    private readonly ILogger _logger;
    private readonly string _connection;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CachedToken? _cached;

    private sealed record CachedToken(string Key, string Token, DateTimeOffset RefreshAt);

    /// <summary>A handler for one fixed set of credentials.</summary>
    /// <param name="credentials">The client and token endpoint.</param>
    /// <param name="logger">Where token failures are logged.</param>
    /// <param name="component">What the tokens are for, for the messages.</param>
    /// <param name="httpClient">The client token requests are posted with; one is created and owned when null.</param>
    /// <param name="timeProvider">The clock token lifetimes are measured with.</param>
    public PulseClientCredentialsHandler(
        PulseCredentials credentials,
        ILogger logger,
        string component,
        HttpClient? httpClient = null,
        TimeProvider? timeProvider = null)
        : this(Fixed(credentials ?? throw new ArgumentNullException(nameof(credentials)), component),
            logger, component, httpClient, timeProvider)
    {
    }

    /// <summary>A handler whose sign-in is resolved again on every token request.</summary>
    /// <param name="resolve">Resolves the connection's sign-in now.</param>
    /// <param name="logger">Where token failures are logged.</param>
    /// <param name="connection">The connection's name, for the messages.</param>
    /// <param name="httpClient">The client token requests are posted with; one is created and owned when null.</param>
    /// <param name="timeProvider">The clock token lifetimes are measured with.</param>
    public PulseClientCredentialsHandler(
        Func<ConnectionAuthResult> resolve,
        ILogger logger,
        string connection,
        HttpClient? httpClient = null,
        TimeProvider? timeProvider = null)
    {
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _connection = connection ?? "Pulse";
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _time = timeProvider ?? TimeProvider.System;
    }

    private static Func<ConnectionAuthResult> Fixed(PulseCredentials credentials, string component)
    {
        ConnectionAuthResult result = credentials.Enabled
            ? new ConnectionAuthResult.Credentials(credentials, UsesHostIdentity: false, Connection: component)
            : new ConnectionAuthResult.None();
        return () => result;
    }

    /// <summary>What the connection's sign-in resolves to now.</summary>
    public ConnectionAuthResult CurrentResult() => _resolve();

    /// <summary>
    /// The token to send now: the cached one while it is fresh, otherwise a new one from Pulse.
    /// <c>null</c> when no token is to be sent.
    /// </summary>
    /// <exception cref="ConnectionAuthException">The sign-in cannot be acted on, or Pulse issued no token.</exception>
    public async Task<string?> GetTokenAsync(CancellationToken cancellationToken = default)
    {
        switch (_resolve())
        {
            case ConnectionAuthResult.Fault fault:
                throw new ConnectionAuthException(fault.Reason);
            case ConnectionAuthResult.Credentials credentials:
                return await GetTokenAsync(credentials, cancellationToken).ConfigureAwait(false);
            default:
                return null;
        }
    }

    private async Task<string?> GetTokenAsync(ConnectionAuthResult.Credentials result, CancellationToken cancellationToken)
    {
        var credentials = result.Value;
        var label = result.Connection ?? _connection;

        if (!credentials.IsUsable)
        {
            _logger.LogWarning(
                "{Connection}: no Pulse token is requested: the client ID, the secret or the token endpoint ({Endpoint}) is not set, " +
                "or the endpoint is plain HTTP on another machine.",
                label, credentials.TokenEndpoint);
            return null;
        }

        var secret = await credentials.SecretResolver!().ConfigureAwait(false);
        var key = credentials.TokenEndpoint + "\n" + credentials.ClientId
                  + (credentials.SecretChangeInvalidatesCache ? "\n" + ConnectionAuthFingerprint.HashSecret(secret) : "");

        var cached = _cached;
        if (cached is not null && cached.Key == key && _time.GetUtcNow() < cached.RefreshAt)
            return cached.Token;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have renewed the token while this one waited.
            cached = _cached;
            if (cached is not null && cached.Key == key && _time.GetUtcNow() < cached.RefreshAt)
                return cached.Token;

            var (token, lifetime) = await RequestAsync(result, label, secret, cancellationToken).ConfigureAwait(false);
            var refreshIn = lifetime > RefreshMargin + RefreshMargin ? lifetime - RefreshMargin : lifetime / 2;
            _cached = new CachedToken(key, token, _time.GetUtcNow() + refreshIn);
            return token;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<(string Token, TimeSpan Lifetime)> RequestAsync(
        ConnectionAuthResult.Credentials result,
        string label,
        string? secret,
        CancellationToken cancellationToken)
    {
        var credentials = result.Value;
        var endpoint = credentials.TokenEndpoint!;
        var tls = endpoint.StartsWith(Uri.UriSchemeHttps + ":", StringComparison.OrdinalIgnoreCase);

        using var form = new FormUrlEncodedContent(
        [
            new KeyValuePair<string, string>("grant_type", "client_credentials"),
            new KeyValuePair<string, string>("client_id", credentials.ClientId!),
            new KeyValuePair<string, string>("client_secret", secret ?? string.Empty),
        ]);

        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsync(endpoint, form, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw Fail(TokenExchangeFailure.NoAnswer, result, label, endpoint, tls, ex);
        }
        catch (HttpRequestException ex)
        {
            // A rejected server certificate is left as it is, for the caller's TLS diagnosis.
            if (RejectsCertificate(ex))
                throw;

            var failure = ex.HttpRequestError switch
            {
                HttpRequestError.SecureConnectionError when tls => TokenExchangeFailure.NoTlsAnswer,
                HttpRequestError.InvalidResponse or HttpRequestError.ResponseEnded when !tls => TokenExchangeFailure.NoPlainAnswer,
                _ => TokenExchangeFailure.Unreachable,
            };
            throw Fail(failure, result, label, endpoint, tls, ex);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "{Connection}: Pulse at {Endpoint} refused the token request for client {ClientId} with {Status}: {Body}",
                    label, endpoint, credentials.ClientId, (int)response.StatusCode, body);
                var failure = response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? TokenExchangeFailure.Rejected
                    : TokenExchangeFailure.Unexpected;
                throw Fail(failure, result, label, endpoint, tls, null, response.StatusCode);
            }

            string? token = null;
            var lifetime = DefaultLifetime;
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("access_token", out var tokenElement) && tokenElement.ValueKind == JsonValueKind.String)
                        token = tokenElement.GetString();
                    if (root.TryGetProperty("expires_in", out var expiresElement)
                        && expiresElement.TryGetInt32(out var seconds) && seconds > 0)
                        lifetime = TimeSpan.FromSeconds(seconds);
                }
            }
            catch (JsonException ex)
            {
                _logger.LogDebug(ex, "{Connection}: the answer from {Endpoint} is not JSON.", label, endpoint);
            }

            if (string.IsNullOrEmpty(token))
                throw Fail(TokenExchangeFailure.Unexpected, result, label, endpoint, tls, null, response.StatusCode, issuedNoToken: true);

            return (token, lifetime);
        }
    }

    private ConnectionAuthException Fail(
        TokenExchangeFailure failure,
        ConnectionAuthResult.Credentials result,
        string label,
        string endpoint,
        bool tls,
        Exception? cause,
        HttpStatusCode? status = null,
        bool issuedNoToken = false)
    {
        var (message, transient) = failure switch
        {
            TokenExchangeFailure.Rejected => (
                result.NoTokenReason
                ?? $"{label}: Pulse at {endpoint} did not issue a token for client '{result.Value.ClientId}'. Check the client ID and secret.",
                false),
            TokenExchangeFailure.Unreachable => (ConnectionAuthResolver.IdentityProviderUnreachable(label, endpoint), true),
            TokenExchangeFailure.NoAnswer => (ConnectionAuthResolver.IdentityProviderNoAnswer(label, endpoint), true),
            TokenExchangeFailure.NoTlsAnswer or TokenExchangeFailure.NoPlainAnswer => (
                ConnectionAuthResolver.IdentityProviderWrongTransport(label, endpoint, result.UsesHostIdentity, result.Page, tls),
                false),
            _ when issuedNoToken => (ConnectionAuthResolver.IdentityProviderIssuedNoToken(label, endpoint), false),
            _ => ($"{label}: Pulse at {endpoint} answered {(int?)status} ({status}) to the token request.", true),
        };

        if (cause is null)
            _logger.LogWarning("{Reason}", message);
        else
            _logger.LogWarning(cause, "{Reason}", message);

        return new ConnectionAuthException(message, transient);
    }

    private static bool RejectsCertificate(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is AuthenticationException && e.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await GetTokenAsync(cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // A token the server no longer accepts is not offered again: the next request asks Pulse for a new one.
        var current = _cached;
        if (token is not null && response.StatusCode == HttpStatusCode.Unauthorized && current?.Token == token)
            Interlocked.CompareExchange(ref _cached, null, current);

        return response;
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing && _ownsHttp)
            _http.Dispose();

        base.Dispose(disposing);
    }
}
