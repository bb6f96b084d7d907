using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Auth;
using Selravo.Core.Configuration;

namespace Selravo.Core.Certificates;

/// <summary>
/// Manages the TLS certificate a Selravo component serves: generates a self-signed
/// certificate when needed, synchronizes a CA-signed certificate from Pulse, and keeps
/// the generated certificate's path and password out of settings files.
/// </summary>
public static class SelravoCertificateManager
{
    /// <summary>The file name of the certificate a host generates and serves, in its Certificates folder.</summary>
    public const string GeneratedCertificateFileName = "selravo-generated.pfx";

    private static readonly object _certificateLock = new();
    private static X509Certificate2? _pulseCertificate;

    /// <summary>
    /// Gets a copy of the Pulse Root CA certificate fetched by the last sync,
    /// or <c>null</c> when none has been fetched.
    /// </summary>
    public static X509Certificate2? GetPulseCertificate()
    {
        lock (_certificateLock)
        {
            // Returns a new instance built from the raw bytes, so a caller that disposes it does
            // not dispose the cached root, which a later sync may itself dispose and replace.
            return _pulseCertificate == null
                ? null
                : X509CertificateLoader.LoadCertificate(_pulseCertificate.RawData);
        }
    }

    /// <summary>
    /// Validates the certificate is still valid and usable.
    /// Logs warnings for certificates that are expired, not yet valid, or lack a private key.
    /// </summary>
    public static bool ValidateCertificate(X509Certificate2 cert, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(cert);

        var now = DateTime.UtcNow;

        // Check expiry
        if (cert.NotAfter.ToUniversalTime() <= now)
        {
            logger?.LogWarning("Certificate expired on {ExpiryDate}", cert.NotAfter);
            return false;
        }

        // Check not yet valid
        if (cert.NotBefore.ToUniversalTime() > now)
        {
            logger?.LogWarning("Certificate not yet valid until {ValidFrom}", cert.NotBefore);
            return false;
        }

        // Check private key available
        if (!cert.HasPrivateKey)
        {
            logger?.LogWarning("Certificate does not have a private key");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Ensures a valid certificate exists at the specified path for
    /// <paramref name="componentName"/>.
    /// First removes the generated certificate's path and password from
    /// <paramref name="settingsFilePath"/> and its backups. Then generates a new
    /// self-signed certificate if the existing one is missing, invalid, or a
    /// self-signed certificate lacking a required name.
    /// </summary>
    public static void EnsureValidCertificateExists(
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        string certificatePath,
        string settingsFilePath,
        string componentName = "Component",
        string managedFlagKey = "Pulse:Cert:Enabled")
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(componentName);

        var logger = loggerFactory.CreateLogger(typeof(SelravoCertificateManager).FullName!);

        // Remove the generated certificate's entries from the settings file before
        // deciding whether a certificate is needed at all.
        ScrubGeneratedCertificateEntries(
            settingsFilePath, certificatePath, managedFlagKey, logger);

        bool needsNew = false;

        if (File.Exists(certificatePath))
        {
            try
            {
                var password = SelravoCertificateStore.LoadPassword(
                    SelravoCertificateStore.ResolvePasswordPath(certificatePath, configuration));

                using var existing = X509CertificateLoader.LoadPkcs12FromFile(
                    certificatePath, password, X509KeyStorageFlags.Exportable);

                // Only a self-signed certificate is regenerated for missing names;
                // a CA-signed one is renewed through Pulse.
                var missing = existing.Subject == existing.Issuer
                    ? CertificateNames.Missing(existing, RequiredNames(configuration).Names)
                    : Array.Empty<string>();
                if (missing.Count > 0)
                {
                    logger.LogInformation(
                        "Regenerating the self-signed certificate for {ComponentName}: it lacks {MissingNames}",
                        componentName, string.Join(", ", missing));
                    needsNew = true;
                }
                else if (ValidateCertificate(existing, logger))
                {
                    // An early return here skips generation entirely; the scrub above has already
                    // run.
                    return; // Existing cert is valid
                }
                else
                {
                    logger.LogWarning("Existing certificate is invalid, generating new one");
                    needsNew = true;
                }
            }
            catch (Exception ex)
            {
                // Any load failure, such as a wrong password, a missing password file or a corrupt
                // file, leads to regeneration rather than an exception.
                logger.LogWarning(ex, "Failed to load existing certificate, generating new one: {Exception}", ex.Message);
                needsNew = true;
            }
        }
        else
        {
            needsNew = true;
        }

        if (needsNew)
        {
            try
            {
                var (names, autoNames) = RequiredNames(configuration);
                var cert = SelravoCertificateGenerator.GenerateSelfSignedCertificate(
                    $"Selravo {componentName} Self-Signed",
                    names.ToArray(),
                    validityDays: 825, // Max allowed by most browsers/clients for self-signed
                    includeEnvironmentNames: autoNames);

                var password = SelravoCertificateStore.ResolveOrCreatePassword(
                    SelravoCertificateStore.ResolvePasswordPath(certificatePath, configuration));

                var pkcs12 = cert.Export(X509ContentType.Pfx, password);
                SelravoCertificateStore.WriteOwnerOnly(certificatePath, pkcs12);

                logger.LogInformation(
                    "Generated self-signed certificate for {ComponentName}: {Subject}, expires {Expiry}",
                    componentName, cert.Subject, cert.NotAfter);

                // Disposed only on success; if an earlier step throws, the exception is rethrown
                // and this line is not reached.
                cert.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to generate certificate: {Exception}", ex.Message);
                // Rethrown so the caller does not start without a certificate; only load failures
                // above are swallowed.
                throw;
            }
        }
    }

    /// <summary>
    /// Whether the application is configured to talk to a Pulse server.
    /// </summary>
    public static bool IsPulseEnabled(IConfiguration configuration)
    {
        var host = configuration["Pulse:Host"];
        var port = configuration["Pulse:Port"];
        return !string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(port);
    }

    /// <summary>
    /// Fetches the Root CA certificate from Pulse's /api/ca endpoint, writes it to the
    /// trust's root certificate path, and installs it in a trust store according to
    /// <paramref name="trustInstallMode"/>.
    /// </summary>
    /// <returns>The fetched Root CA certificate, or <c>null</c> on failure. The caller owns the returned cert.</returns>
    private static async Task<X509Certificate2?> FetchAndInstallRootCAAsync(
        string pulseBaseUrl,
        PulseServerTrust trust,
        OsTrustInstallMode trustInstallMode,
        ILogger logger)
    {
        using var httpClient = new HttpClient(trust.CreateHandler())
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        try
        {
            var response = await httpClient.GetAsync($"{pulseBaseUrl.TrimEnd('/')}/api/ca");
            if (!response.IsSuccessStatusCode)
            {
                logger.LogError("Failed to fetch Root CA from Pulse. Status: {Status}", response.StatusCode);
                return null;
            }

            var certData = await response.Content.ReadAsByteArrayAsync();
            var rootCA = X509CertificateLoader.LoadCertificate(certData);

            // Only a root the trust policy accepts is written and installed.
            if (!trust.AcceptRoot(rootCA))
            {
                // A rejected root is disposed here because the caller receives null and never sees
                // it.
                rootCA.Dispose();
                return null;
            }

            // Write the root CA exactly as Pulse returned it.
            var caFilePath = trust.RootCertificatePath;

            // Write the bytes as received rather than re-exporting rootCA, so the file matches
            // what Pulse served byte for byte.
            File.WriteAllBytes(caFilePath, certData);
            logger.LogInformation(
                "Wrote Pulse Root CA to {Path}: {Subject}", caFilePath, rootCA.Subject);

            // The file is already written; a failed install is logged with guidance
            // for trusting it manually.
            try
            {
                switch (SelravoCertificateStore.InstallForHost(rootCA, "timebase", trustInstallMode))
                {
                    case OsTrustInstallOutcome.Installed:
                        logger.LogInformation(
                            "Installed Pulse Root CA to OS trust store: {Subject}", rootCA.Subject);
                        break;

                    case OsTrustInstallOutcome.ProcessStoreOnly:
                        logger.LogInformation(
                            "Trusted Pulse Root CA for the current user; the system trust store needs root, so it was left alone. {Guidance}",
                            SelravoCertificateStore.DescribeManualTrust(caFilePath));
                        break;

                    case OsTrustInstallOutcome.AlreadyTrusted:
                        logger.LogDebug("Pulse Root CA already trusted: {Subject}", rootCA.Subject);
                        break;

                    case OsTrustInstallOutcome.Skipped:
                        logger.LogInformation(
                            "Not installing Pulse Root CA to any trust store ({Key} is false). {Guidance}",
                            "Pulse:Cert:Install",
                            SelravoCertificateStore.DescribeManualTrust(caFilePath));
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    "Failed to install Pulse Root CA to OS trust store: {Exception}. {Guidance} Set {Key} to false to stop trying.",
                    ex.Message, SelravoCertificateStore.DescribeManualTrust(caFilePath), "Pulse:Cert:Install");
            }

            // Update in-process pin
            lock (_certificateLock)
            {
                // The previous copy is disposed under the lock; GetPulseCertificate only ever
                // hands out fresh copies, so no caller holds this instance.
                _pulseCertificate?.Dispose();
                // Cache a separate copy rather than rootCA, because rootCA is returned to the
                // caller, who owns and may dispose it.
                _pulseCertificate = X509CertificateLoader.LoadCertificate(rootCA.RawData);
            }

            return rootCA;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch Root CA from Pulse at {Url}: {Exception}", pulseBaseUrl, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Generates a fresh RSA key pair + CSR, POSTs the CSR to Pulse's /api/ca/sign, and
    /// builds a server cert from the response + the new private key.
    ///
    /// The request is authenticated with a token obtained for Pulse:Auth:ClientId.
    /// A component without a client id and secret keeps its existing certificate.
    /// </summary>
    private static async Task<bool> RequestCASignedLeafAsync(
        string pulseBaseUrl,
        string certificatePath,
        string componentName,
        PulseServerTrust trust,
        ILogger logger,
        IConfiguration configuration)
    {
        var identity = PulseConnection.FromConfiguration(configuration, componentName);

        var credentials = new PulseCredentials
        {
            Enabled = true,
            TokenEndpoint = $"{pulseBaseUrl.TrimEnd('/')}/auth/token",
            ClientId = identity.ClientId,
            SecretResolver = () => new ValueTask<string?>(identity.ClientSecret)
        };

        // Both the usability check and an explicit secret check must pass; if either fails, no
        // token exchange and no CSR are attempted, and the caller keeps the current certificate.
        if (!credentials.IsUsable || string.IsNullOrWhiteSpace(identity.ClientSecret))
        {
            logger.LogWarning(
                "Cannot request a Pulse-signed certificate: {ClientIdKey} and {ClientSecretKey} must both be set. Keeping the existing certificate",
                "Pulse:Auth:ClientId", "Pulse:Auth:ClientSecret");
            return false;
        }

        string? token;
        using (var exchangeClient = new HttpClient(trust.CreateHandler()) { Timeout = TimeSpan.FromSeconds(30) })
        using (var tokens = new PulseClientCredentialsHandler(
                   credentials, logger, $"{componentName} certificate signing", exchangeClient))
        {
            try
            {
                token = await tokens.GetTokenAsync();
            }
            catch (ConnectionAuthException)
            {
                // The handler has logged why Pulse issued no token; the existing certificate is kept.
                token = null;
            }
        }

        // A null or empty token ends the request before any key is generated.
        if (string.IsNullOrEmpty(token))
        {
            logger.LogWarning(
                "Could not obtain a Pulse token to request a signed certificate. Keeping the existing certificate");
            return false;
        }

        // Generate a fresh key pair + CSR so we still own the private key after this call.
        using var rsa = RSA.Create(2048);

        var names = RequiredNames(configuration);
        var request = SelravoCertificateGenerator.BuildCertificateRequest(
            $"Selravo {componentName} Pulse-Signed",
            names.Names.ToArray(),
            rsa,
            includeEnvironmentNames: names.AutoNames);
        var csrDer = request.CreateSigningRequest();

        using var httpClient = new HttpClient(trust.CreateHandler())
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        try
        {
            var content = new ByteArrayContent(csrDer);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            using var signRequest = new HttpRequestMessage(HttpMethod.Post, $"{pulseBaseUrl.TrimEnd('/')}/api/ca/sign")
            {
                Content = content
            };
            signRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await httpClient.SendAsync(signRequest);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogError("CA sign request failed. Status: {Status}", response.StatusCode);
                return false;
            }

            var signedCertBytes = await response.Content.ReadAsByteArrayAsync();
            using var signedCert = X509CertificateLoader.LoadCertificate(signedCertBytes);

            // Confirm the returned certificate was issued by the pinned root before
            // anything is written to disk.
            if (!trust.IsIssuedByPinnedRoot(signedCert))
            {
                logger.LogError(
                    "Pulse returned a certificate that does not chain to the pinned root CA. Keeping the existing certificate");
                return false;
            }

            // Bind the returned public key to the private key from our generated key pair.
            // Pulse is invoked with our generated CSR, so its returned cert should share the
            // same public key. CopyWithPrivateKey combines our RSA with the public key embedded
            // in the cert to produce a usable server cert.
            using var serverCert = signedCert.CopyWithPrivateKey(rsa);

            // Write the CA-signed cert to a temporary file, then move it over the certificate path.
            var password = SelravoCertificateStore.ResolveOrCreatePassword(
                SelravoCertificateStore.ResolvePasswordPath(certificatePath, configuration));

            // Save to a sibling file and then move it over the target, so a reader never loads a
            // half-written certificate; the move replaces any existing file.
            var tempPath = certificatePath + ".tmp";
            SelravoCertificateStore.Save(serverCert, tempPath, password);
            File.Move(tempPath, certificatePath, overwrite: true);

            logger.LogInformation(
                "Obtained CA-signed leaf certificate: {Subject}, expires {Expiry}",
                serverCert.Subject, serverCert.NotAfter);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to request CA-signed leaf certificate: {Exception}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Minimum time between two requests for a new CA-signed certificate made
    /// because the current one lacks a required name.
    /// </summary>
    private static readonly TimeSpan NameRenewalMinimumInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Keys compare paths without regard to case, so two spellings of one path share one throttle
    /// entry.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset>
        _lastNameRenewal = new(StringComparer.OrdinalIgnoreCase);

    private static bool NeedsCASignedLeaf(
        string certificatePath, ILogger logger, IConfiguration configuration)
    {
        if (!File.Exists(certificatePath))
            return true;

        try
        {
            var password = SelravoCertificateStore.LoadCertificatePassword(
                certificatePath, configuration);

            using var existing = X509CertificateLoader.LoadPkcs12FromFile(
                certificatePath, password, X509KeyStorageFlags.DefaultKeySet);

            // A self-signed certificate is always replaced once Pulse is reachable, whatever names
            // it carries.
            if (existing.Subject == existing.Issuer)
                return true;

            var missing = CertificateNames.Missing(existing, RequiredNames(configuration).Names);
            // A CA-signed certificate that has every required name is kept, so the sign endpoint
            // is not called on every cycle.
            if (missing.Count == 0)
                return false;

            var now = DateTimeOffset.UtcNow;
            // Throttle per certificate path: with a 5-minute interval, a cert found lacking a name
            // at 10:00 triggers a request, and checks at 10:01 to 10:04 return false. The next
            // request is allowed at 10:05 or later.
            if (_lastNameRenewal.TryGetValue(certificatePath, out var last)
                && now - last < NameRenewalMinimumInterval)
                return false;

            // The timestamp is recorded before the request is made, so a failed request also waits
            // out the interval before another try.
            _lastNameRenewal[certificatePath] = now;
            logger.LogInformation(
                "Requesting a new Pulse-signed certificate: the current one lacks {MissingNames}",
                string.Join(", ", missing));
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex, "Could not inspect existing cert to check CA signing: {Exception}", ex.Message);
            // An unreadable or unloadable certificate counts as needing replacement rather than
            // being kept.
            return true;
        }
    }

    private static (IReadOnlyList<string> Names, bool AutoNames) RequiredNames(IConfiguration configuration)
    {
        var autoNames = CertificateNames.ReadAutoNames(configuration, "Pulse:Cert:AutoNames");
        return (CertificateNames.Required(
            CertificateNames.ReadConfigured(configuration, "Pulse:Cert:Names"),
            CertificateNames.KestrelUrls(configuration),
            autoNames), autoNames);
    }

    /// <summary>
    /// Synchronizes the certificate with Pulse - fetches Root CA and ensures leaf cert is signed by CA.
    /// This is the main certificate management function that ensures we're using a CA-signed certificate.
    /// </summary>
    /// <returns>True if certificate is valid (either new or existing), false on failure.</returns>
    public static async Task<bool> SyncFromPulseAsync(
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        string certificatePath,
        string componentName = "Component")
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatePath);

        var logger = loggerFactory.CreateLogger(typeof(SelravoCertificateManager).FullName!);

        if (!IsPulseEnabled(configuration))
        {
            logger.LogWarning("Pulse not configured, cannot sync");
            return false;
        }

        // Requesting a signed certificate needs Pulse authentication; without it the
        // host keeps its self-signed certificate.
        if (!PulseConnection.IsAuthEnabled(configuration))
        {
            logger.LogWarning(
                "{CertKey} is on but {AuthKey} is off, so this host keeps its self-signed certificate. Certificate management needs Pulse authentication",
                "Pulse:Cert:Enabled", "Pulse:Auth:Enabled");
            return false;
        }

        var pulseUrl = PulseConnection.FromConfiguration(configuration, componentName).BaseUrl;
        // A bare file name has no directory part, so trust data then goes to the temporary
        // directory.
        var certificateDirectory = Path.GetDirectoryName(certificatePath) ?? Path.GetTempPath();
        var trust = new PulseServerTrust(certificateDirectory, logger);
        var trustInstallMode = SelravoCertificateStore.ReadOsTrustInstallMode(
            configuration["Pulse:Cert:Install"]);

        // Fetch Root CA and install it in the OS trust store.
        var rootCA = await FetchAndInstallRootCAAsync(
            pulseUrl, trust, trustInstallMode, logger);
        // Without a pinned root, the leaf cannot be verified, so no leaf is requested.
        if (rootCA is null)
        {
            logger.LogError("Failed to fetch Root CA from Pulse");
            return false;
        }

        // Request CA-signed leaf certificate if needed
        if (NeedsCASignedLeaf(certificatePath, logger, configuration))
        {
            var success = await RequestCASignedLeafAsync(
                pulseUrl, certificatePath, componentName, trust, logger, configuration);

            if (!success)
            {
                // Don't fail entirely - keep existing cert and retry on next cycle
                logger.LogWarning("Failed to obtain CA-signed leaf cert; keeping existing self-signed cert");
            }
        }

        // Returns true even when the leaf request failed, because the root was synced and the
        // existing certificate stays in use.
        return true;
    }

    /// <summary>
    /// Configuration paths a Selravo service writes generated certificate details
    /// to. See <see cref="ManagedIgnoredCertificateKeys"/>.
    /// </summary>
    private static readonly string[] CertificatePathPath =
        ["Kestrel", "Endpoints", "Https", "Certificate", "Path"];

    private static readonly string[] CertificatePasswordPath =
        ["Kestrel", "Endpoints", "Https", "Certificate", "Password"];

    private static readonly string[] CertificateSubjectPath =
        ["Kestrel", "Endpoints", "Https", "Certificate", "Subject"];

    /// <summary>
    /// Endpoint certificate keys that are ignored while the managed-certificate
    /// flag is <c>true</c>.
    /// </summary>
    public static IReadOnlyList<string> ManagedIgnoredCertificateKeys { get; } =
    [
        "Kestrel:Endpoints:Https:Certificate:Path",
        "Kestrel:Endpoints:Https:Certificate:Password",
        "Kestrel:Endpoints:Https:Certificate:KeyPath",
        "Kestrel:Endpoints:Https:Certificate:Subject",
    ];

    /// <summary>
    /// Whether a configured certificate path names the generated certificate,
    /// compared by file name only.
    /// </summary>
    private static bool IsGeneratedCertificatePath(string configuredPath, string generatedCertificatePath)
    {
        // Only file names are compared, so "C:/a/cert.pfx" and "/other/CERT.PFX" match; a
        // hand-made certificate with the same file name elsewhere would also be scrubbed.
        return string.Equals(
            Path.GetFileName(configuredPath.Trim()),
            Path.GetFileName(generatedCertificatePath),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blanks the generated certificate's path, and its password, in the settings
    /// file and in every <c>.v*.bak</c> backup of it beside the file. Warns when the
    /// settings file names another certificate, which is ignored while
    /// <paramref name="managedFlagKey"/> is true.
    /// </summary>
    public static void ScrubGeneratedCertificateEntries(
        string settingsFilePath,
        string generatedCertificatePath,
        string managedFlagKey,
        ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(generatedCertificatePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(managedFlagKey);
        ArgumentNullException.ThrowIfNull(logger);

        if (File.Exists(settingsFilePath))
            ScrubFile(settingsFilePath, generatedCertificatePath, managedFlagKey, logger);

        var directory = Path.GetDirectoryName(settingsFilePath);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            return; // a relative SettingsFilePath

        var backupPattern = Path.GetFileName(settingsFilePath) + ".v*.bak";
        foreach (var backupFile in Directory.EnumerateFiles(directory, backupPattern))
            ScrubFile(backupFile, generatedCertificatePath, managedFlagKey: null, logger);
    }

    private static void ScrubFile(
        string path, string generatedCertificatePath, string? managedFlagKey, ILogger logger)
    {

        try
        {
            string text;
            // Opened with ReadWrite and Delete sharing so reading does not block other processes
            // that hold or replace the file.
            using (var stream = new FileStream(
                       path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                text = reader.ReadToEnd();

            // Parsed only to read values; the file itself is patched as text.
            if (JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                    ConfigurationJson.ReadOptions) is not JsonObject root)
                return;

            var pathValue = ReadString(root, CertificatePathPath);
            var scrubPath = !string.IsNullOrWhiteSpace(pathValue)
                            && IsGeneratedCertificatePath(pathValue, generatedCertificatePath);

            if (managedFlagKey is not null)
            {
                // Warn only about a certificate other than the generated one: either a different
                // path, or, when no path is set, a configured subject.
                var hand = scrubPath ? null : pathValue;
                if (string.IsNullOrWhiteSpace(hand))
                    hand = ReadString(root, CertificateSubjectPath);
                if (!string.IsNullOrWhiteSpace(hand))
                    logger.LogWarning(
                        "{Path} names the certificate {Certificate}, which is ignored while {ManagedKey} is true. Set {ManagedKey} to false to serve your own certificate",
                        path, hand, managedFlagKey, managedFlagKey);
            }

            // Only the generated path triggers a rewrite; a hand-set certificate path is warned
            // about but left in place.
            if (!scrubPath)
                return;

            // Blanked rather than removed.
            var patched = JsonTextPatch.SetValue(
                text,
                CertificatePathPath,
                JsonValue.Create(string.Empty)!);

            // The password is cleared only when it is non-empty and the path is generated, which
            // avoids inserting a Password key that was never there.
            if (!string.IsNullOrEmpty(ReadString(root, CertificatePasswordPath)))
            {
                patched = JsonTextPatch.SetValue(
                    patched,
                    CertificatePasswordPath,
                    JsonValue.Create(string.Empty)!);
            }

            ConfigFileWriter.WriteAtomic(
                path,
                patched,
                null,
                exception => logger.LogDebug(
                    "Settings file {Path} is held by another reader; retrying the atomic replace: {Exception}",
                    path, exception.Message));

            logger.LogInformation(
                "Removed the generated certificate's path and password from {Path}; the certificate is served from {CertificatePath}",
                path, generatedCertificatePath);
        }
        catch (Exception ex)
        {
            // Failures only warn, so a locked or malformed settings file never stops certificate
            // setup.
            logger.LogWarning(
                "Could not remove the generated certificate's path and password from {Path}: {Exception}",
                path, ex.Message);
        }
    }

    private static string? ReadString(JsonObject root, IEnumerable<string> path)
    {
        JsonNode? node = root;
        foreach (var key in path)
        {
            // A missing key, a JSON null or a non-object along the path yields null.
            if (node is not JsonObject obj || !obj.TryGetPropertyValue(key, out node) || node is null)
                return null;
        }

        // Returns null for values that are not strings, such as a number stored at the path.
        return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }
}

/// <summary>
/// Loads a certificate from disk and reloads it when the file changes.
/// </summary>
public sealed class SelravoCertificateReloadService : IDisposable
{
    private readonly ILogger _logger;
    private readonly object _lock = new();

    private string? _certificatePath;
    private String? _passwordPath;
    private X509Certificate2? _currentCertificate;
    private readonly List<X509Certificate2> _retiredCertificates = new();
    private DateTime? _lastLoadTime;
    
    private const string Component = "Certificate Reload";

    public SelravoCertificateReloadService(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<SelravoCertificateReloadService>();
    }

    /// <summary>
    /// Initializes the service with the certificate path.
    /// </summary>
    /// <param name="certificatePath">Certificate file path</param>
    /// <param name="passwordPath">
    /// Password file path; defaults to the certificate's own password file.
    /// </param>
    public void Initialize(string certificatePath, string? passwordPath = null)
    {
        lock (_lock)
        {
            _certificatePath = certificatePath;
            // The password path is fixed here; later reloads reuse it even if the certificate file
            // changes.
            _passwordPath = passwordPath
                            ?? SelravoCertificateStore.GetPasswordFilePath(certificatePath);
            LoadCertificate();
        }
    }

    /// <summary>
    /// Gets the current certificate, reloading if necessary.
    /// </summary>
    public X509Certificate2? GetCertificate()
    {
        lock (_lock)
        {
            // Check for file changes
            if (_certificatePath != null && File.Exists(_certificatePath))
            {
                var fileModTime = File.GetLastWriteTimeUtc(_certificatePath);
                
                // Reload if file was modified since last load
                if (!_lastLoadTime.HasValue || fileModTime > _lastLoadTime.Value)
                {
                    LoadCertificate();
                }
            }

            return _currentCertificate;
        }
    }

    /// <summary>
    /// Forces a reload of the certificate.
    /// </summary>
    public void Reload()
    {
        lock (_lock)
        {
            LoadCertificate();
        }
    }

    private void LoadCertificate()
    {
        // A missing file keeps the previous certificate and does not clear it.
        if (_certificatePath == null || !File.Exists(_certificatePath))
        {
            _logger.LogWarning("{Component} certificate file not found: {Path}", Component, _certificatePath ?? "null");
            return;
        }

        try
        {
            var password = SelravoCertificateStore.LoadPassword(
                _passwordPath ?? SelravoCertificateStore.GetPasswordFilePath(_certificatePath));
            var loaded = X509CertificateLoader.LoadPkcs12FromFile(
                _certificatePath,
                password,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            // The old certificate is retired only after the new one loads, so a failed load keeps
            // the last good one. Retired certificates may still be in use by callers, so they are
            // disposed with the service.
            if (_currentCertificate != null)
                _retiredCertificates.Add(_currentCertificate);
            _currentCertificate = loaded;
            // The file's write time is stored, not the current clock, so comparison with later
            // write times stays on the same timeline.
            _lastLoadTime = File.GetLastWriteTimeUtc(_certificatePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} failed to load {Type} from {Path}: {Exception}", Component, "certificate", _certificatePath, ex.Message);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _currentCertificate?.Dispose();
            _currentCertificate = null;
            foreach (var retired in _retiredCertificates)
                retired.Dispose();
            _retiredCertificates.Clear();
        }
    }
}
