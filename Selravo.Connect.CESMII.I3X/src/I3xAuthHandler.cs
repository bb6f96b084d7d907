using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Selravo.Connect.CESMII.I3X;

/// <summary>
/// Puts the configured i3X credentials on every request: a bearer token, an OAuth2
/// client-credentials token (fetched from the token URL and reused until shortly before it
/// expires), HTTP Basic, or an API key header. <see cref="I3xAuthScheme.None"/> sends nothing.
/// </summary>
internal sealed class I3xAuthHandler : DelegatingHandler
{
    // A token is renewed this long before the expiry the token endpoint announced.
    private static readonly TimeSpan RenewBeforeExpiry = TimeSpan.FromSeconds(30);

    private readonly I3xAuthOptions _auth;
    private readonly ILogger _log;
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpires;

    public I3xAuthHandler(I3xAuthOptions auth, ILogger log)
        : base(new HttpClientHandler())
    {
        _auth = auth ?? new I3xAuthOptions();
        _log = log;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        switch (_auth.Scheme)
        {
            case I3xAuthScheme.Bearer when !string.IsNullOrEmpty(_auth.Token):
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _auth.Token);
                break;
            case I3xAuthScheme.OAuth2:
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenAsync(cancellationToken).ConfigureAwait(false));
                break;
            case I3xAuthScheme.Basic:
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_auth.Username}:{_auth.Password}")));
                break;
            case I3xAuthScheme.ApiKey when !string.IsNullOrEmpty(_auth.ApiKey):
                request.Headers.TryAddWithoutValidation(string.IsNullOrWhiteSpace(_auth.ApiKeyHeader) ? "X-API-Key" : _auth.ApiKeyHeader, _auth.ApiKey);
                break;
        }

        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        await _tokenGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_accessToken is not null && DateTimeOffset.UtcNow < _accessTokenExpires)
                return _accessToken;

            if (!Uri.TryCreate(_auth.TokenUrl, UriKind.Absolute, out var tokenUrl))
                throw new InvalidOperationException($"OAuth2 token URL '{_auth.TokenUrl}' is not an absolute address.");

            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _auth.ClientId ?? "",
                ["client_secret"] = _auth.ClientSecret ?? "",
            };
            if (!string.IsNullOrWhiteSpace(_auth.Scope))
                form["scope"] = _auth.Scope;

            using var tokenRequest = new HttpRequestMessage(HttpMethod.Post, tokenUrl) { Content = new FormUrlEncodedContent(form) };
            using var response = await base.SendAsync(tokenRequest, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var token = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrEmpty(token?.AccessToken))
                throw new InvalidOperationException("The OAuth2 token endpoint returned no access_token.");

            _accessToken = token.AccessToken;
            _accessTokenExpires = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(token.ExpiresIn ?? 300) - RenewBeforeExpiry;
            _log.LogDebug("i3X: OAuth2 access token acquired from {TokenUrl}.", tokenUrl);
            return _accessToken;
        }
        finally
        {
            _tokenGate.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _tokenGate.Dispose();
        base.Dispose(disposing);
    }

    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("expires_in")] int? ExpiresIn);
}
