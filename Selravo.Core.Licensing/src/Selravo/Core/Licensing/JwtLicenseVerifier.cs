using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Selravo.Portal.Shared.Licenses;

namespace Selravo.Core.Licensing;

/// <summary>
/// Verifies a license JWT against the Portal's license signing key: the signature, then that the
/// license it carries was issued to the asking instance. The payload is the <see cref="LicenseDto"/>.
/// </summary>
/// <remarks>
/// No signing key ships with this build, so the verifier built by dependency injection holds none
/// and refuses every license. Only a verifier given the key can accept one.
/// </remarks>
public sealed class JwtLicenseVerifier : ILicenseVerifier
{
    private readonly SecurityKey? _signingKey;
    private readonly ILogger _logger;

    /// <summary>A verifier without a signing key: every license is refused.</summary>
    public JwtLicenseVerifier(ILogger<JwtLicenseVerifier>? logger = null)
    {
        _logger = logger ?? (ILogger)NullLogger.Instance;
    }

    /// <summary>A verifier that accepts licenses signed with <paramref name="signingKey"/>.</summary>
    public JwtLicenseVerifier(SecurityKey signingKey, ILogger? logger = null)
    {
        _signingKey = signingKey ?? throw new ArgumentNullException(nameof(signingKey));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    public LicenseVerificationResult Verify(string jwt, string instanceId, string component)
    {
        if (string.IsNullOrWhiteSpace(jwt))
            return Refused("The license carries no token.");

        if (_signingKey is null)
            return Refused("This build holds no license signing key, so the license cannot be verified and is refused.");

        var validation = new JsonWebTokenHandler().ValidateTokenAsync(jwt, new TokenValidationParameters
        {
            IssuerSigningKey = _signingKey,
            ValidateIssuerSigningKey = true,
            RequireSignedTokens = true,
            ValidateIssuer = false,
            ValidateAudience = false,
            // Effective and expiry dates are the license's own, judged by LicenseValidity.
            ValidateLifetime = false,
            RequireExpirationTime = false,
        }).GetAwaiter().GetResult();

        if (!validation.IsValid || validation.SecurityToken is not JsonWebToken token)
            return Refused($"The license signature is not valid: {validation.Exception?.Message}");

        LicenseDto license;
        try
        {
            license = JsonSerializer.Deserialize<LicenseDto>(Base64UrlEncoder.DecodeBytes(token.EncodedPayload));
        }
        catch (JsonException ex)
        {
            return Refused($"The license payload cannot be read: {ex.Message}");
        }

        if (string.IsNullOrEmpty(license.Id))
            return Refused("The license carries no id.");

        if (!string.Equals(license.InstanceId, instanceId, StringComparison.Ordinal))
            return Refused($"The license {license.Id} was issued to instance '{license.InstanceId}', not to this {component} instance '{instanceId}'.");

        long? issuedAt = token.TryGetPayloadValue<long>("iat", out var iat) ? iat : null;
        return new LicenseVerificationResult(true, license, issuedAt, null);
    }

    private LicenseVerificationResult Refused(string error)
    {
        _logger.LogWarning("License refused: {Error}", error);
        return new LicenseVerificationResult(false, null, null, error);
    }
}
