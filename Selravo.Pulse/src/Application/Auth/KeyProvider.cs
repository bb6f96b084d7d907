using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

using System.Security.Cryptography;

namespace Selravo.Pulse.Application.Auth;

public interface IKeyProvider
{
    Task<IEnumerable<SecurityKey>> GetValidationKeysAsync();
    Task<string> GetIssuerAsync();
}

// Implementation using Pulse Storage
public class KeyProvider : IKeyProvider
{
    private readonly IPulse _pulse;
    private readonly IConfiguration _configuration;
    private readonly ILogger<KeyProvider> _logger;

    // Cache keys briefly to avoid hitting storage constantly on every request
    private Task<IEnumerable<SecurityKey>> _cachedKeysTask;
    private Task<string> _cachedIssuerTask;
    private DateTime _keysLastFetched = DateTime.MinValue;
    private readonly TimeSpan _cacheDuration = TimeSpan.FromMinutes(5);

    public KeyProvider(IPulse pulse, IConfiguration configuration, ILogger<KeyProvider> logger)
    {
        _pulse = pulse ?? throw new ArgumentNullException(nameof(pulse));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<string> GetIssuerAsync()
    {
        // The issuer shares the key timestamp and never sets it itself; until keys are first
        // fetched it stays at MinValue, so the issuer is re-resolved on every call.
        if (_cachedIssuerTask is null || (DateTime.UtcNow - _keysLastFetched) > _cacheDuration)
        {
            _cachedIssuerTask = DetermineIssuerAsync();
        }
        return _cachedIssuerTask;
    }

    public Task<IEnumerable<SecurityKey>> GetValidationKeysAsync()
    {
        // Refresh cache if expired
        if (_cachedKeysTask is null || (DateTime.UtcNow - _keysLastFetched) > _cacheDuration)
        {
            // Set before the fetch so callers arriving during the fetch reuse the in-flight task.
            // An empty fetch is therefore also cached for the full five minutes; a storage failure is retried on the next call.
            _keysLastFetched = DateTime.UtcNow; // Update timestamp before starting fetch
            _cachedKeysTask = FetchAndPrepareKeysAsync();
        }
        return _cachedKeysTask;
    }

    private Task<string> DetermineIssuerAsync()
    {
        string listenUrl = _configuration["Kestrel:Endpoints:Https:Url"];
        if (string.IsNullOrWhiteSpace(listenUrl)
            && string.IsNullOrWhiteSpace(_configuration["Auth:PublicAddress"]))
        {
            _logger.LogWarning("Kestrel Https endpoint URL not found in configuration. Falling back to default issuer.");
        }

        // Resolution order: Auth:PublicAddress, then the Kestrel Https listener URL,
        // then the default issuer.
        PulseIssuerIdentity identity = PulseIssuer.Resolve(_configuration);
        _logger.LogDebug("Derived issuer: {Issuer} (from {Source})", identity.Issuer, identity.Source);

        return Task.FromResult(identity.Issuer);
    }

    private async Task<IEnumerable<SecurityKey>> FetchAndPrepareKeysAsync()
    {
        _logger.LogDebug("Fetching signing keys for validation.");
        List<SecurityKey> signingKeys = [];

        try
        {
            var keysFromStorage = await _pulse.Keys.GetAllAsync();

            if (!keysFromStorage.Any())
            {
                 _logger.LogError("No signing keys found in storage. JWT validation will fail.");
                 return signingKeys; // Return empty list
            }

            foreach (var storedKey in keysFromStorage)
            {
                if (string.IsNullOrWhiteSpace(storedKey?.Private) || string.IsNullOrWhiteSpace(storedKey.Id))
                {
                    _logger.LogWarning("Skipping key due to missing private key material or ID.");
                    continue;
                }

                try
                {
                    // Derive the public key from the stored private key material.
                    string pemKey = storedKey.Private;
                    using (RSA rsaPublicOnly = RSA.Create())
                    {
                        // Private must be base64 of PKCS#8 DER, with no PEM header lines. Anything
                        // else throws here, and only this key is skipped.
                        rsaPublicOnly.ImportPkcs8PrivateKey(Convert.FromBase64String(pemKey), out _);

                        // Create RSAParameters with only Modulus and Exponent (public key)
                        var publicParameters = rsaPublicOnly.ExportParameters(includePrivateParameters: false);
                        // Create a *new* RSA instance with only the public key.
                        var publicOnlyRsa = RSA.Create();
                        // Only modulus and exponent are copied, so validation keys never carry
                        // private material. The using block disposes the first RSA, while this
                        // copy lives on inside the key.
                        publicOnlyRsa.ImportParameters(publicParameters);

                        var rsaSecurityKey = new RsaSecurityKey(publicOnlyRsa) { KeyId = storedKey.Id };
                        signingKeys.Add(rsaSecurityKey);
                        _logger.LogDebug("Successfully prepared public key for validation with kid: {KeyId}", storedKey.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing signing key with Id {KeyId}. This key will not be available for validation.", storedKey.Id);
                    // Continue processing other keys
                }
            }
        }
        catch (Exception ex)
        {
             _logger.LogError(ex, "Failed to retrieve signing keys from storage.");
             // A storage failure gives an empty key set for callers of this fetch; the timestamp is
             // cleared so the next call starts a new fetch.
             _keysLastFetched = DateTime.MinValue;
             return Enumerable.Empty<SecurityKey>(); // Return empty list on error
        }

        if (!signingKeys.Any())
        {
             _logger.LogError("No valid public keys could be prepared for JWT validation.");
        }

        return signingKeys;
    }
}
