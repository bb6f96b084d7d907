/*
 * Owns the Pulse HTTPS certificate file. It creates the file on host start, regenerates it when it
 * lacks a required DNS name, and lets callers read, export or replace it. New certificates come
 * from an RSA key and a signing request that the root CA service signs, and the certificate's
 * password is stored beside it before the certificate is written. The last seen thumbprint and
 * write time are kept under _stateLock, and DetectAndReloadCertificate compares them with the file
 * to report deletion, creation or replacement. Each reported change reaches CertificateChanged
 * subscribers, all SignalR clients and the optional reload service. Configuration reloads trigger
 * a fresh name check, held back until five minutes have passed since the last regeneration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Selravo.Core.Certificates;
using Selravo.Core.Configuration;
using Selravo.Core.UI;
using Selravo.Pulse.Application.Certificates;

namespace Selravo.Pulse.Services.Certificates;

/// <summary>
/// Service for managing Pulse's HTTPS certificate with SignalR notifications
/// </summary>
public sealed class PulseCertificateService : IPulseCertificateService, IDisposable, IHostedService
{
    private const string Component = "Certificates";
    private const int DefaultValidityDays = 365;
    /// <summary>
    /// GenerateCertificateAsync rejects validity requests above this or below 1 with
    /// ArgumentException.
    /// </summary>
    private const int MaxValidityDays = 825; // Modern browser maximum
    private const string CertificateFileName = "selravo-generated.pfx";
    private const string PulseCommonName = "Selravo Pulse CA-Signed";

    // Configuration keys for the DNS names the certificate must cover:
    //   Cert:Names     — operator-curated extras, kept exactly as written;
    //   Cert:AutoNames — whether the names derived from configuration are included.
    public const string CertNamesKey = "Cert:Names";
    public const string CertAutoNamesKey = "Cert:AutoNames";

    private readonly string _certificatesPath;
    private readonly string _settingsFilePath;
    private readonly ILogger _logger;
    private readonly PulseCertificateReloadService _reloadService;
    private readonly IConfiguration _configuration;
    private readonly IPulseRootCAService _rootCAService;
    private readonly object _stateLock = new();

    /// <summary>
    /// Null means no certificate has been observed; DetectAndReloadCertificate reports the first
    /// thumbprint it sees as Created and raises Deleted only while this is set.
    /// </summary>
    private string _currentThumbprint;
    /// <summary>
    /// UTC write time of the certificate file when last observed; while null, the next
    /// DetectAndReloadCertificate loads the file instead of treating it as unchanged.
    /// </summary>
    private DateTime? _lastModifiedTime;
    /// <summary>
    /// Starting at MinValue puts the first configuration reload outside the quiet period, so it
    /// checks at once.
    /// </summary>
    private DateTimeOffset _lastNameRegeneration = DateTimeOffset.MinValue;
    // Minimum spacing between regenerations triggered by configuration reloads.
    private static readonly TimeSpan NameRegenerationMinimumInterval = TimeSpan.FromMinutes(5);
    private IHubContext<PulseHub> _pulseHub;
    /// <summary>
    /// Subscription from ChangeToken.OnChange, set in StartAsync and disposed in StopAsync.
    /// </summary>
    private IDisposable _namesWatch;
    /// <summary>
    /// Holds 1 while RegenerateIfNamesMissing runs; a call that finds it set returns without
    /// checking.
    /// </summary>
    private int _regenerating;
    /// <summary>
    /// Holds 1 while OnConfigurationReloaded has a delayed check scheduled, so at most one is
    /// pending.
    /// </summary>
    private int _deferredCheck;

    /// <summary>
    /// Raised when the certificate is changed, deleted, or replaced
    /// </summary>
    public event EventHandler<CertificateChangedEventArgs>? CertificateChanged;

    /// <summary>
    /// Thumbprint of the current certificate
    /// </summary>
    public string Thumbprint
    {
        get
        {
            lock (_stateLock)
            {
                // Reads as an empty string rather than null when no certificate has been observed
                // or the file was deleted.
                return _currentThumbprint ?? string.Empty;
            }
        }
    }

    public PulseCertificateService(
        ILoggerFactory loggerFactory,
        IConfiguration configuration,
        IHubContext<PulseHub> pulseHub,
        IPulseRootCAService rootCAService,
        PulseCertificateReloadService? reloadService = null)
    {
        _logger = loggerFactory.CreateLogger<PulseCertificateService>();
        _configuration = configuration;

        // Both directories come from configuration through SelravoPathResolver; StartAsync treats
        // a null certificate directory as unconfigured and does nothing further.
        _certificatesPath = SelravoPathResolver.Resolve(configuration.GetValue<string>(Component), "Pulse", Component);
        var settingsPath = SelravoPathResolver.Resolve(configuration.GetValue<string>("Settings"), "Pulse", "Settings");
        _settingsFilePath = Path.Combine(settingsPath, "settings.config");
        _pulseHub = pulseHub;
        _rootCAService = rootCAService;
        // May be null; change notifications then skip flagging the served certificate for reload.
        _reloadService = reloadService;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_certificatesPath == null)
        {
            _logger.LogCritical("{Component} '{Setting}' is not configured", Component, Component);
            return;
        }

        try
        {
            // On failure the service stays idle: no certificate is generated and no configuration
            // watch is set up.
            Directory.CreateDirectory(_certificatesPath);
        }
        catch (Exception ex)
        {
            _logger.LogCritical("{Component} failed to create path {Path}: {Exception}", Component, _certificatesPath, ex.Message);
            return;
        }

        var certPath = GetCurrentCertificatePath();

        // Remove generated certificate entries from settings.config before
        // the certificate is used.
        SelravoCertificateManager.ScrubGeneratedCertificateEntries(
            _settingsFilePath, certPath, "Cert:Enabled", _logger);

        try
        {
            // With no file, a certificate is generated from the required names with a resolved or
            // newly created password; an existing file is kept and regenerated only if it lacks a
            // required name.
            if (!File.Exists(certPath))
            {
                // Generate initial certificate
                await GenerateCertificateAsync(AutoRequest(null));
            }
            else
            {
                // Existing certificate: pull in any required name it lacks.
                RegenerateIfNamesMissing("at startup");
            }

            // Check for missing names again whenever configuration reloads.
            _namesWatch = ChangeToken.OnChange(
                () => _configuration.GetReloadToken(),
                OnConfigurationReloaded);

            // The thumbprint and write time are recorded so DetectAndReloadCertificate starts from
            // the file as it stands after any generation above; this step raises no change event.
            var certInfo = GetCurrentCertificate();
            if (certInfo != null)
            {
                lock (_stateLock)
                {
                    _currentThumbprint = certInfo.Thumbprint;
                    _lastModifiedTime = File.GetLastWriteTimeUtc(certPath);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown, so StartAsync completes normally even without a
            // usable certificate.
            _logger.LogCritical("{Component} failed to initialize {Type}: {Exception}", Component, "certificate", ex.Message);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Only the configuration reload subscription is released here.
        _namesWatch?.Dispose();
        return Task.CompletedTask;
    }

    private void OnConfigurationReloaded()
    {
        // Time left in the quiet period: a regeneration two minutes ago leaves a wait of three
        // minutes, while one six minutes ago gives minus one minute and checks immediately.
        var wait = NameRegenerationMinimumInterval - (DateTimeOffset.UtcNow - _lastNameRegeneration);
        if (wait <= TimeSpan.Zero)
        {
            RegenerateIfNamesMissing("after a configuration change");
            return;
        }

        // Inside the quiet period: check once it ends, so names added just
        // after a regeneration are still picked up. One pending check is
        // enough — each considers everything missing at that moment.
        if (Interlocked.Exchange(ref _deferredCheck, 1) == 1) return;
        // The delayed check runs on the thread pool; the flag is cleared before checking, so a
        // reload arriving during that check can schedule another.
        _ = Task.Delay(wait).ContinueWith(_ =>
        {
            Interlocked.Exchange(ref _deferredCheck, 0);
            RegenerateIfNamesMissing("after a configuration change");
        }, TaskScheduler.Default);
    }

    // The names the current certificate is REQUIRED to cover: the configured
    // extras (Cert:Names) plus the names derived from configuration — the
    // public address, the loopback override and the Kestrel hosts.
    //
    // Returns the required names and whether the derived names are included
    // (Cert:AutoNames).
    private (IReadOnlyList<string> Required, bool IncludeAutoNames) RequiredNames()
    {
        var includeAuto = CertificateNames.ReadAutoNames(_configuration, CertAutoNamesKey);
        // Values read straight from configuration may be null when a key is unset; they go to
        // CertificateNames.Required as read, together with the Kestrel URLs.
        var auto = new List<string>
        {
            _configuration["Auth:PublicAddress"],
            _configuration[PulseLoopbackAddress.OverrideKey]
        };
        auto.AddRange(CertificateNames.KestrelUrls(_configuration));
        var required = CertificateNames.Required(
            CertificateNames.ReadConfigured(_configuration, CertNamesKey),
            auto,
            includeAuto);
        // The flag is returned as well because generation passes it to the request builder as
        // includeEnvironmentNames.
        return (required, includeAuto);
    }

    /// <summary>
    /// Builds a request with the fixed common name and default validity; a null or empty password
    /// lets GenerateCertificateAsync resolve or create one at the password path.
    /// </summary>
    private GenerateCertificateRequest AutoRequest(string password)
    {
        var (names, _) = RequiredNames();
        return new GenerateCertificateRequest
        {
            CommonName = PulseCommonName,
            DnsNames = names.ToArray(),
            ValidityDays = DefaultValidityDays,
            Password = password
        };
    }

    private void RegenerateIfNamesMissing(string when)
    {
        // Exchange returns the old value, so only the caller that switches the flag from 0 to 1
        // proceeds.
        if (Interlocked.Exchange(ref _regenerating, 1) == 1) return;
        try
        {
            var certPath = GetCurrentCertificatePath();
            // A missing file is never generated from here; only an existing certificate is
            // checked.
            if (!File.Exists(certPath)) return;

            // The current password is passed into the new request, so the regenerated certificate
            // is stored under the same password.
            var password = SelravoCertificateStore.LoadCertificatePassword(certPath, _configuration);
            IReadOnlyList<string> missing;
            // The certificate is loaded only to compare its names and is disposed before
            // generation overwrites the file.
            using (var current = X509CertificateLoader.LoadPkcs12FromFile(
                certPath, password, X509KeyStorageFlags.DefaultKeySet))
            {
                missing = CertificateNames.Missing(current, RequiredNames().Required);
            }
            if (missing.Count == 0) return;

            // Record the time before generating, so the configuration reloads
            // the generation causes wait for the quiet period.
            _lastNameRegeneration = DateTimeOffset.UtcNow;

            _logger.LogInformation(
                "{Component} regenerating Pulse's certificate {When}: it lacks {MissingNames}",
                Component, when, string.Join(", ", missing));
            // GenerateCertificateAsync returns an already completed task, so this wait does not
            // block on pending work; its failures reach the catch below and are only logged.
            GenerateCertificateAsync(AutoRequest(password)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} could not regenerate Pulse's certificate {When}: {Exception}",
                Component, when, ex.Message);
        }
        finally
        {
            // Cleared in finally so neither an exception nor an early return leaves later checks
            // locked out.
            Interlocked.Exchange(ref _regenerating, 0);
        }
    }

    /// <summary>
    /// Reads the file afresh on each call and returns null when it is missing or cannot be loaded;
    /// nothing is cached.
    /// </summary>
    public PulseCertificateInfo GetCurrentCertificate()
    {
        var certPath = GetCurrentCertificatePath();
        if (!File.Exists(certPath))
        {
            return null;
        }

        try
        {
            var password = SelravoCertificateStore.LoadCertificatePassword(certPath, _configuration);
            using var cert = new X509Certificate2(certPath, password, X509KeyStorageFlags.Exportable);
            // DaysUntilExpiration is cast to int, which truncates toward zero: 29.9 days left
            // gives 29, and half a day past expiry gives 0 while IsValid is false.
            return new PulseCertificateInfo
            {
                Subject = cert.Subject,
                Issuer = cert.Issuer,
                SerialNumber = cert.SerialNumber,
                NotBefore = cert.NotBefore,
                NotAfter = cert.NotAfter,
                Thumbprint = cert.Thumbprint,
                DnsNames = SelravoCertificateGenerator.GetDnsNamesFromCertificate(cert),
                IsValid = cert.NotAfter > DateTime.UtcNow,
                DaysUntilExpiration = (int)(cert.NotAfter - DateTime.UtcNow).TotalDays,
                IsInstalledInTrustStore = SelravoCertificateStore.IsInTrustStore(
                    cert,
                    StoreLocation.LocalMachine)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} failed to load {Type}: {Exception}", Component, "certificate", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns true only when it raised a change event; the recorded thumbprint and write time are
    /// what each call compares against.
    /// </summary>
    public bool DetectAndReloadCertificate()
    {
        var certPath = GetCurrentCertificatePath();

        if (!File.Exists(certPath))
        {
            // Certificate was deleted
            lock (_stateLock)
            {
                // Only the first check after a deletion reports it; clearing the thumbprint makes
                // later checks return false until a file appears again.
                if (_currentThumbprint != null)
                {
                    _logger.LogWarning("{Component} certificate file was deleted", Component);
                    _currentThumbprint = null;
                    _lastModifiedTime = null;
                    RaiseCertificateChanged(CertificateChangeType.Deleted, null, "Certificate file was deleted");
                    return true;
                }
            }
            return false;
        }

        var currentModifiedTime = File.GetLastWriteTimeUtc(certPath);

        // Check if file has been modified
        lock (_stateLock)
        {
            // An equal write time counts as no change without opening the file; with no recorded
            // time, the file is always loaded.
            if (_lastModifiedTime.HasValue && currentModifiedTime == _lastModifiedTime.Value)
            {
                return false; // No change detected
            }
        }

        try
        {
            // A load failure returns false without updating the recorded write time, so the next
            // call tries again.
            var certInfo = GetCurrentCertificate();
            if (certInfo == null)
            {
                _logger.LogError("{Component} failed to load certificate for change detection", Component);
                return false;
            }

            lock (_stateLock)
            {
                // A newer write time alone does not raise an event; only a different thumbprint
                // does. A first thumbprint counts as Created and any later one as Replaced.
                if (_currentThumbprint != certInfo.Thumbprint)
                {
                    var changeType = _currentThumbprint == null
                        ? CertificateChangeType.Created
                        : CertificateChangeType.Replaced;

                    _currentThumbprint = certInfo.Thumbprint;
                    _lastModifiedTime = currentModifiedTime;
                    // Handlers run while _stateLock is held; the lock is reentrant, so a handler
                    // on this thread can still read Thumbprint.
                    RaiseCertificateChanged(changeType, certInfo, $"Certificate {changeType.ToString().ToLower()} detected");
                    return true;
                }
                else
                {
                    // File changed but thumbprint is the same
                    _lastModifiedTime = currentModifiedTime;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} failed to detect certificate changes: {Exception}", Component, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; argument errors are thrown directly, and
    /// every other failure is logged and rethrown as InvalidOperationException.
    /// </summary>
    public Task<PulseCertificateInfo> GenerateCertificateAsync(GenerateCertificateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CommonName))
        {
            throw new ArgumentException("Common name is required", nameof(request));
        }

        // The allowed range is 1 to 825 days inclusive, so 0 or 826 throws.
        if (request.ValidityDays < 1 || request.ValidityDays > MaxValidityDays)
        {
            throw new ArgumentException($"Validity days must be between 1 and {MaxValidityDays}", nameof(request));
        }

        try
        {
            var certPath = GetCurrentCertificatePath();

            // Generate RSA key for the certificate
            using var rsa = RSA.Create(2048);

            // Always cover the required names; requested names are kept too.
            var (names, includeAuto) = RequiredNames();
            // Requested names come first and required names are appended; names differing only in
            // case collapse to one, so requesting Pulse.Local when pulse.local and other.lan are
            // required yields two names.
            var dnsNames = (request.DnsNames ?? Array.Empty<string>()).Concat(names)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // Create the certificate request and have the root CA sign it.
            var certRequest = SelravoCertificateGenerator.BuildCertificateRequest(
                request.CommonName,
                dnsNames,
                rsa,
                request.Organization,
                request.OrganizationalUnit,
                request.Country,
                request.State,
                request.Locality,
                includeEnvironmentNames: includeAuto);
            var csrBytes = certRequest.CreateSigningRequest();
            // The root CA signs the request for the requested validity and returns certificate
            // bytes that carry no private key.
            var signedCertBytes = _rootCAService.SignPulseServerCertificateRequest(csrBytes, request.ValidityDays);
            using var unsignedCert = new X509Certificate2(signedCertBytes);
            // Attaches the RSA key created above; this copy is the one saved, and it is disposed
            // once its details are copied out.
            var certWithKey = unsignedCert.CopyWithPrivateKey(rsa);

            // Resolve (or generate) the certificate's own password and store
            // it beside the certificate. A caller that sends a password keeps
            // its password.
            var passwordPath = SelravoCertificateStore.ResolvePasswordPath(certPath, _configuration);
            // A caller password overrides the stored one; otherwise the password at the resolved
            // path is used or created, which also covers first generation at startup.
            var password = string.IsNullOrEmpty(request.Password)
                ? SelravoCertificateStore.ResolveOrCreatePassword(passwordPath)
                : request.Password;

            // Store the password first, then the certificate.
            SelravoCertificateStore.SavePassword(passwordPath, password);
            SelravoCertificateStore.Save(certWithKey, certPath, password);
            _logger.LogInformation(
                "{Component} generated {Type}: {Subject}, expires {Expiry}",
                Component, "certificate", certWithKey.Subject, certWithKey.NotAfter);

            var certInfo = new PulseCertificateInfo
            {
                Subject = certWithKey.Subject,
                Issuer = certWithKey.Issuer,
                SerialNumber = certWithKey.SerialNumber,
                NotBefore = certWithKey.NotBefore,
                NotAfter = certWithKey.NotAfter,
                Thumbprint = certWithKey.Thumbprint,
                DnsNames = SelravoCertificateGenerator.GetDnsNamesFromCertificate(certWithKey),
                IsValid = certWithKey.NotAfter > DateTime.UtcNow,
                DaysUntilExpiration = (int)(certWithKey.NotAfter - DateTime.UtcNow).TotalDays,
                IsInstalledInTrustStore = SelravoCertificateStore.IsInTrustStore(
                    certWithKey,
                    StoreLocation.LocalMachine)
            };

            // certInfo already holds the copied details, so the certificate is disposed before the
            // event goes out.
            certWithKey.Dispose();

            // Recording the new thumbprint and write time keeps a later DetectAndReloadCertificate
            // from reporting this same file as another change.
            lock (_stateLock)
            {
                _currentThumbprint = certInfo.Thumbprint;
                _lastModifiedTime = File.GetLastWriteTimeUtc(certPath);
            }

            // Reported as Replaced even when no certificate existed before, as at the first
            // generation during startup.
            RaiseCertificateChanged(CertificateChangeType.Replaced, certInfo, "Certificate replaced via generation");

            return Task.FromResult(certInfo);
        }
        catch (Exception ex) when (ex is not ArgumentException)
        {
            _logger.LogError(ex, "{Component} failed to generate {Type}: {Exception}", Component, "certificate", ex.Message);
            throw new InvalidOperationException("Failed to generate certificate: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Loads the stored certificate and returns it in the named format: pfx keeps the private key
    /// under the stored password, while cer and pem hold only the public certificate.
    /// </summary>
    public Task<byte[]> ExportCertificateAsync(string format)
    {
        var certPath = GetCurrentCertificatePath();
        if (!File.Exists(certPath))
        {
            throw new FileNotFoundException("No certificate found", certPath);
        }

        try
        {
            var password = SelravoCertificateStore.LoadCertificatePassword(certPath, _configuration);
            using var cert = new X509Certificate2(certPath, password, X509KeyStorageFlags.Exportable);

            // The format is lowercased first, so PFX and pfx match; an unknown format throws
            // ArgumentException, which the catch filter lets through unwrapped.
            byte[] exportData = format.ToLower() switch
            {
                "pfx" => cert.Export(X509ContentType.Pfx, password),
                "cer" => cert.Export(X509ContentType.Cert),
                "pem" => ExportToPem(cert),
                _ => throw new ArgumentException($"Unsupported format: {format}", nameof(format))
            };

            return Task.FromResult(exportData);
        }
        catch (Exception ex) when (ex is not ArgumentException && ex is not FileNotFoundException)
        {
            _logger.LogError(ex, "{Component} failed to export {Type}: {Exception}", Component, "certificate", ex.Message);
            throw new InvalidOperationException("Failed to export certificate: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Runs the replacement synchronously and returns any exception, argument errors included, as a
    /// faulted task instead of throwing to the caller.
    /// </summary>
    public Task<PulseCertificateInfo> ReplaceCertificateAsync(byte[] certificateData, string? password = null)
    {
        try
        {
            return Task.FromResult(ReplaceCertificate(certificateData, password));
        }
        catch (Exception ex)
        {
            return Task.FromException<PulseCertificateInfo>(ex);
        }
    }

    private PulseCertificateInfo ReplaceCertificate(byte[] certificateData, string? password)
    {
        ArgumentNullException.ThrowIfNull(certificateData);

        if (certificateData.Length == 0)
        {
            throw new ArgumentException("Certificate data is empty", nameof(certificateData));
        }

        try
        {
            var certPath = GetCurrentCertificatePath();

            // Try to load the certificate to validate it
            X509Certificate2 cert;
            try
            {
                // A null password is tried as an empty string, and that same empty string is what
                // gets stored for the file.
                cert = new X509Certificate2(certificateData, password ?? string.Empty, X509KeyStorageFlags.Exportable);
            }
            catch (CryptographicException ex)
            {
                throw new ArgumentException($"Invalid certificate data: {ex.Message}", nameof(certificateData), ex);
            }

            // Validate it has a private key
            if (!cert.HasPrivateKey)
            {
                cert.Dispose();
                throw new ArgumentException("Certificate must include a private key", nameof(certificateData));
            }

            // Check expiration
            if (cert.NotAfter < DateTime.UtcNow)
            {
                cert.Dispose();
                throw new ArgumentException("Certificate is expired", nameof(certificateData));
            }

            // Store the uploaded file's own password beside it first, as
            // generation does. An empty password is a definite password.
            var passwordPath = SelravoCertificateStore.ResolvePasswordPath(certPath, _configuration);
            // The old password file contents are kept so they can be written back if storing the
            // certificate fails, keeping the certificate on disk and its password matched.
            var previousPasswordFile = File.Exists(passwordPath) ? File.ReadAllBytes(passwordPath) : null;
            SelravoCertificateStore.SavePassword(passwordPath, password ?? string.Empty);

            // Save the new certificate atomically
            var tempPath = certPath + ".tmp";
            try
            {
                // The uploaded bytes are stored as received, not re-exported from the loaded copy,
                // first to a .tmp file beside the certificate and then moved over it.
                SelravoCertificateStore.WriteOwnerOnly(tempPath, certificateData);
                File.Move(tempPath, certPath, overwrite: true);
            }
            catch
            {
                // Put back the password stored for the certificate still on disk.
                if (previousPasswordFile != null) SelravoCertificateStore.WriteOwnerOnly(passwordPath, previousPasswordFile);
                else File.Delete(passwordPath);
                // After the password file is restored, or deleted if none existed, the original
                // exception goes on to the outer catch and is wrapped as
                // InvalidOperationException.
                throw;
            }

            _logger.LogInformation(
                "{Component} replaced {Type} from uploaded file",
                Component, "certificate");

            cert.Dispose();

            // Trigger certificate reload detection
            DetectAndReloadCertificate();

            // The change detection above raises Created or Replaced only when the uploaded
            // thumbprint differs from the last one seen; the info returned here is read from the
            // file again.
            var info = GetCurrentCertificate();
            if (info == null)
            {
                // This is not an ArgumentException, so the catch below wraps it once more.
                throw new InvalidOperationException("Certificate replaced but failed to read");
            }

            return info;
        }
        catch (Exception ex) when (ex is not ArgumentException)
        {
            _logger.LogError(ex, "{Component} failed to replace {Type}: {Exception}", Component, "certificate", ex.Message);
            throw new InvalidOperationException("Failed to replace certificate: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Drops every CertificateChanged subscriber; the configuration watch is released by StopAsync,
    /// not here.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe from all events to prevent memory leaks
        CertificateChanged = null;
    }

    private string GetCurrentCertificatePath()
    {
        return Path.Combine(_certificatesPath, CertificateFileName);
    }

    /// <summary>
    /// Wraps the DER bytes between PEM markers; InsertLineBreaks breaks the base64 every 76
    /// characters, and ASCII encoding covers every character produced.
    /// </summary>
    private byte[] ExportToPem(X509Certificate2 cert)
    {
        var certBytes = cert.Export(X509ContentType.Cert);
        var base64 = Convert.ToBase64String(certBytes, Base64FormattingOptions.InsertLineBreaks);

        var pem = $"-----BEGIN CERTIFICATE-----\n{base64}\n-----END CERTIFICATE-----\n";
        return System.Text.Encoding.ASCII.GetBytes(pem);
    }

    /// <summary>
    /// A deletion passes null info, so clients then receive an empty thumbprint.
    /// </summary>
    private void RaiseCertificateChanged(CertificateChangeType changeType, PulseCertificateInfo certInfo, string message)
    {
        try
        {
            var eventArgs = new CertificateChangedEventArgs
            {
                ChangeType = changeType,
                CertificateInfo = certInfo,
                Message = message
            };

            // Subscribers run synchronously on the caller's thread; an exception from one is
            // caught below and also skips the SignalR notice and the reload flag.
            CertificateChanged?.Invoke(this, eventArgs);

            // Notify all connected clients via SignalR
            _ = _pulseHub.Clients.All.SendAsync("CertificateNotification", certInfo?.Thumbprint ?? string.Empty);

            // Have the served certificate reloaded on next use.
            _reloadService?.Reload();
        }
        catch (Exception ex)
        {
            // Don't let notification failures prevent the certificate operation from completing
            _logger.LogError(ex, "{Component} failed to raise certificate changed event: {Exception}", Component, ex.Message);
        }
    }
}
