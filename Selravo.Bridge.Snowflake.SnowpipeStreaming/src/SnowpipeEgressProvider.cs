/*
 * Signs short-lived RS256 JWTs with an imported RSA key and exchanges them at the control host's
 * OAuth token endpoint for a scoped access token. Only one token is cached at a time, keyed by
 * scope, and it is dropped by expiry, by InvalidateCachedToken, or when an exchange for another
 * scope replaces it. Cache hits are read without the lock, and misses are serialised through a
 * one-slot semaphore with a second cache check inside it, so concurrent misses make one request.
 * Disposal releases the key and the semaphore, and any later call throws ObjectDisposedException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

/// <summary>
/// Wraps a PEM import failure and keeps the parser's error as the inner exception.
/// </summary>
internal sealed class SnowflakePrivateKeyFormatException(string message, Exception? inner = null) : InvalidOperationException(message, inner);

internal sealed class SnowflakeJwtProvider : IDisposable
{
    private static readonly TimeSpan JwtLifetime = TimeSpan.FromMinutes(50);
    /// <summary>
    /// The cached token is treated as valid for JwtLifetime minus this margin after the exchange,
    /// which is 45 minutes, because the response body gives no expiry of its own.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);
    private readonly RSA _privateKey;
    private readonly string _subject;
    private readonly string _issuer;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The field is volatile so that the unlocked read in TryGetCachedToken sees the latest entry.
    /// </summary>
    private volatile CachedEntry? _cachedEntry;
    private bool _disposed;

    public SnowflakeJwtProvider(string accountIdentifier, string user, string privateKeyPem, string privateKeyPassphrase)
    {
        _privateKey = ImportPrivateKey(privateKeyPem, privateKeyPassphrase);
        // For example, account "org.acct" and user "svc" give "ORG-ACCT.SVC".
        _subject = accountIdentifier.Replace('.', '-').ToUpperInvariant() + "." + user.ToUpperInvariant();
        // The issuer adds the public key fingerprint, so it changes whenever the key changes.
        _issuer = _subject + "." + PublicKeyFingerprint(_privateKey);
    }

    public string Issuer => _issuer;

    public string CreateJwt()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var now = DateTimeOffset.UtcNow;
        var header = new Dictionary<string, object?>(StringComparer.Ordinal) { ["alg"] = "RS256", ["typ"] = "JWT" };
        // Both times are Unix seconds, and exp is 50 minutes after iat.
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal) { ["iss"] = _issuer, ["sub"] = _subject, ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = now.Add(JwtLifetime).ToUnixTimeSeconds() };
        var unsigned = Base64Url(JsonSerializer.SerializeToUtf8Bytes(header)) + "." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
        // The signature covers the ASCII bytes of "header.payload" in base64url form, using
        // SHA-256 and PKCS#1 v1.5 padding.
        var signature = _privateKey.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return unsigned + "." + Base64Url(signature);
    }

    public async Task<string> GetScopedTokenAsync(HttpClient http, string controlHost, string scope, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (TryGetCachedToken(scope, out var cachedToken))
            return cachedToken;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This is checked again under the gate because another caller may have finished an
            // exchange while this one waited.
            if (TryGetCachedToken(scope, out cachedToken))
                return cachedToken;

            using var request = new HttpRequestMessage(HttpMethod.Post, "https://" + controlHost + "/oauth/token")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                    ["scope"] = scope
                })
            };
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + CreateJwt());
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Snowflake token exchange failed ({(int)response.StatusCode}). Check that the account " +
                    $"identifier, user, and registered RSA public key match the configured private key. " +
                    $"Issuer presented: {_issuer}. Response: {Truncate(body)}");

            // Surrounding whitespace and quotes are trimmed, so a body that is a bare token and
            // one that is a JSON string both give the same token.
            var token = body.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Snowflake token exchange returned an empty token.");

            _cachedEntry = new CachedEntry(token, scope, DateTimeOffset.UtcNow.Add(JwtLifetime) - RefreshMargin);
            return token;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The cached token is dropped, so the next call exchanges again.
    /// </summary>
    public void InvalidateCachedToken() => _cachedEntry = null;

    // Token, scope and expiry are swapped as one, so an unlocked read never mixes two exchanges.
    private sealed record CachedEntry(string Token, string Scope, DateTimeOffset Until);

    private bool TryGetCachedToken(string scope, out string token)
    {
        var entry = _cachedEntry;
        // An entry is usable only if its scope matches ordinally and the current time is before
        // Until.
        var usable = entry is not null && string.Equals(entry.Scope, scope, StringComparison.Ordinal) && DateTimeOffset.UtcNow < entry.Until;
        token = usable ? entry!.Token : string.Empty;
        return usable;
    }

    private static string PublicKeyFingerprint(RSA key)
    {
        var spki = key.ExportSubjectPublicKeyInfo();
        return "SHA256:" + Convert.ToBase64String(SHA256.HashData(spki));
    }
    private static RSA ImportPrivateKey(string pem, string passphrase)
    {
        RSA result = RSA.Create();
        try
        {
            // An empty passphrase selects the unencrypted import; any other value requires an
            // encrypted PEM.
            if (string.IsNullOrEmpty(passphrase)) result.ImportFromPem(pem);
            else result.ImportFromEncryptedPem(pem, passphrase);
            return result;
        }
        catch (Exception exception)
        {
            // The half-built RSA instance is disposed before rethrowing, because no caller gets a
            // reference to it.
            result.Dispose();
            throw new SnowflakePrivateKeyFormatException("Snowflake private key could not be read. Expected an unencrypted PKCS#8 PEM ('BEGIN PRIVATE KEY'), or an encrypted one ('BEGIN ENCRYPTED PRIVATE KEY') with a passphrase set. Underlying error: " + exception.Message, exception);
        }
    }
    /// <summary>
    /// This is standard Base64 with the '=' padding removed and '+' and '/' swapped for '-' and
    /// '_', as JWT segments require.
    /// </summary>
    private static string Base64Url(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Error bodies longer than 400 characters are cut to 400 and end with an ellipsis.
    /// </summary>
    private static string Truncate(string value) => value.Length > 400 ? value[..400] + "…" : value;
    /// <summary>
    /// Repeat calls do nothing, and the key and the gate are disposed only once.
    /// </summary>
    public void Dispose()
    { if (_disposed) return; _disposed = true; _privateKey.Dispose(); _gate.Dispose(); }
}
