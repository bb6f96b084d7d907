using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

using Selravo.Pulse.Domain.Auth;
using Selravo.Portal.Client;
using Selravo.Portal.Shared.PulseIdentity;

namespace Selravo.Pulse.Services.Portal;

/// <summary>
/// Mints the identity token by which Pulse names itself to Portal: an RS256
/// JWT — typ "pulse-identity+jwt", iss "urn:selravo:pulse", aud
/// "urn:selravo:portal", sub the instance serial, with the key embedded in
/// the <c>jwk</c> header, whose thumbprint is the identity.
///
/// It signs with the first key in <c>keys.data</c>, and logs that key's
/// thumbprint once per key.
///
/// Until <c>keys.data</c> holds a key, Pulse sends no token and rides the
/// shared key alone. It logs once when there is no key, and once on the
/// first signing failure, so the state is visible without logging on every
/// send.
/// </summary>
public sealed class PortalIdentityTokenIssuer
{
    private readonly IPulse _pulse;
    private readonly ILogger<PortalIdentityTokenIssuer> _logger;

    private static readonly JsonWebTokenHandler Handler = new()
    {
        // The library stamps every token with creation times by default;
        // the times here are set explicitly on the descriptor.
        SetDefaultTimesOnTokenCreation = false
    };

    private static readonly CryptoProviderFactory Crypto = new()
    {
        // The token's key is a fresh RSA object on every send, disposed once
        // the token is minted. A cached signature provider would keep using
        // a disposed key, so providers are not cached.
        CacheSignatureProviders = false
    };

    private readonly TimeProvider _time;

    /// <summary>
    /// Creates the issuer.
    /// </summary>
    /// <param name="pulse">
    /// Pulse itself — the signing key is read from its key repository on
    /// each send, so a rotated key is used from the next send on.
    /// </param>
    /// <param name="logger">Logger.</param>
    /// <param name="timeProvider">
    /// Clock for the token's <c>iat</c>/<c>nbf</c>/<c>exp</c>; defaults to
    /// <see cref="TimeProvider.System"/>. Tests substitute a fake.
    /// </param>
    public PortalIdentityTokenIssuer(IPulse pulse, ILogger<PortalIdentityTokenIssuer> logger,
        TimeProvider? timeProvider = null)
    {
        _pulse = pulse;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// These two flags go from 0 to 1 through Interlocked.Exchange, so concurrent sends log each
    /// state at most once. They are never reset, so each warning appears once per process lifetime.
    /// </summary>
    private int _noKeyLogged;
    private int _failureLogged;
    /// <summary>
    /// The key id last announced. It stays null until the first successful mint.
    /// </summary>
    private string? _announcedKeyId;

    /// <summary>
    /// Produces a token, or <c>null</c> when none can be made — there is no
    /// signing key yet, or signing failed; Pulse then sends unsigned and
    /// Portal's shared-key check admits it. Never throws.
    /// </summary>
    public async Task<string?> IssueAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var all = await _pulse.Keys.GetAllAsync();
            // The signing key is the first in whatever order the repository returns. An empty
            // repository yields null and no token.
            var key = all.FirstOrDefault();
            if (key is null)
            {
                if (Interlocked.Exchange(ref _noKeyLogged, 1) == 0)
                {
                    _logger.LogWarning(
                        "Pulse has no signing key in keys.data, so its traffic to Portal carries no identity token. Portal accepts that only until it holds a key for this Pulse");
                }
                return null;
            }

            // A blank serial makes Mint throw. The catch below turns that into a null token.
            var token = Mint(key, _pulse.Serial, _time.GetUtcNow(), out var thumbprint);
            AnnounceOnce(key.Id, thumbprint);
            return token;
        }
        catch (Exception ex)
        {
            // Only the first failure of the process is logged. Later failures return null
            // silently.
            if (Interlocked.Exchange(ref _failureLogged, 1) == 0)
            {
                _logger.LogWarning(
                    "Pulse could not sign its identity token for Portal; its traffic goes with the shared key alone: {Error}", ex.Message);
            }
            return null;
        }
    }

    /// <summary>
    /// Builds the token: the RSA key's parameters in the <c>jwk</c>
    /// header, the contract's claims in the payload, signed RS256.
    /// </summary>
    internal static string Mint(Key key, string serial, DateTimeOffset now, out string thumbprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serial);

        using var rsa = RSA.Create();
        // key.Private must be base64 PKCS#8. Malformed text throws here, and IssueAsync's catch
        // absorbs it.
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(key.Private), out _);
        // Passing false exports only the public modulus and exponent, which is all the jwk header
        // and the thumbprint carry.
        var parameters = rsa.ExportParameters(false);
        var modulus = Base64UrlEncoder.Encode(parameters.Modulus);
        var exponent = Base64UrlEncoder.Encode(parameters.Exponent);
        thumbprint = PulseIdentityContract.Thumbprint(new JsonWebKey
        {
            Kty = "RSA",
            N = modulus,
            E = exponent
        });

        // JWT times are whole Unix seconds, so the sub-second part is dropped first. For example,
        // 12:00:00.750 becomes 12:00:00, and iat, nbf and exp are then exact second offsets of one
        // instant.
        var issued = DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds()).UtcDateTime;
        // Claims as a dictionary, so the payload carries "sub" and "jti"
        // by exactly those names.
        var descriptor = new SecurityTokenDescriptor
        {
            TokenType = "pulse-identity+jwt",
            Issuer = "urn:selravo:pulse",
            Audience = "urn:selravo:portal",
            IssuedAt = issued,
            NotBefore = issued,
            Expires = issued + PulseIdentityContract.Lifetime,
            Claims = new Dictionary<string, object>
            {
                ["sub"] = serial,
                ["jti"] = Guid.NewGuid().ToString("N")
            },
            AdditionalHeaderClaims = new Dictionary<string, object>
            {
                ["jwk"] = new Dictionary<string, object>
                {
                    ["kty"] = "RSA",
                    ["n"] = modulus,
                    ["e"] = exponent
                }
            },
            SigningCredentials = new SigningCredentials(
                new RsaSecurityKey(rsa) { KeyId = key.Id },
                "RS256")
            {
                CryptoProviderFactory = Crypto
            }
        };

        // The token must be created inside this method, because rsa is disposed when the method
        // returns.
        return Handler.CreateToken(descriptor);
    }

    // A rotation picks a different key — the operator should see which
    // thumbprint is actually signing, once per key.
    private void AnnounceOnce(string keyId, string thumbprint)
    {
        // If this key was already announced, the method returns without writing.
        if (string.Equals(Volatile.Read(ref _announcedKeyId), keyId, StringComparison.Ordinal))
        {
            return;
        }

        // Exchange returns the previous id, so only the thread that actually swaps in a new id
        // logs. Switching back and forth between keys logs every change.
        if (!string.Equals(Interlocked.Exchange(ref _announcedKeyId, keyId), keyId, StringComparison.Ordinal))
        {
            _logger.LogInformation(
                "Pulse signs its traffic to Portal with the key whose thumbprint is {Thumbprint}", thumbprint);
        }
    }
}
