/*
 * Keeps an in-memory copy of the certificate at selravo-generated.pfx under the directory given to
 * Initialize and hands it out through GetCertificate. Every GetCertificate call works under one
 * lock. It rereads the file only when the file's UTC write time differs from the last load or when
 * Reload has set the reload flag; otherwise it returns the cached copy. Replaced certificates go
 * to a retired list that only Dispose empties. Until Initialize gets a non-empty path,
 * GetCertificate returns whatever is cached, which starts as null.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Certificates;

namespace Selravo.Pulse.Services.Certificates;

public sealed class PulseCertificateReloadService : IDisposable
{
    private readonly ILogger<PulseCertificateReloadService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Guards the reload flag, the cached and retired certificates and the last load time; Reload,
    /// GetCertificate and Dispose all take it.
    /// </summary>
    private readonly object _lock = new();
    
    private string _certificatesPath;
    private X509Certificate2? _currentCertificate;
    private readonly List<X509Certificate2> _retiredCertificates = new();
    private DateTime _lastLoadTime = DateTime.MinValue;
    /// <summary>
    /// Set by Reload and cleared only by a successful load, so a failed load keeps forcing retries.
    /// </summary>
    private bool _reloadRequired;

    public PulseCertificateReloadService(ILoggerFactory loggerFactory, IConfiguration configuration)
    {
        _logger = loggerFactory.CreateLogger<PulseCertificateReloadService>();
        _configuration = configuration;
    }

    public void Initialize(string certificatesPath)
    {
        _certificatesPath = certificatesPath;
    }

    public void Reload()
    {
        lock (_lock)
        {
            _reloadRequired = true;
        }
    }

    public X509Certificate2? GetCertificate()
    {
        lock (_lock)
        {
            var certFilePath = ResolveCertificatePath();
            if (certFilePath == null)
            {
                // Certificates not yet initialized, return existing certificate if we have one
                return _currentCertificate;
            }

            if (!File.Exists(certFilePath))
            {
                _logger.LogWarning("Certificates certificate file not found at {Path}", certFilePath);
                return _currentCertificate;
            }

            var lastWrite = File.GetLastWriteTimeUtc(certFilePath);
            // The cache is used only when no reload is flagged, a certificate is cached and the
            // write time is unchanged; a file rewritten after the last load has a new write time
            // and is read again.
            if (!_reloadRequired && _currentCertificate != null && lastWrite == _lastLoadTime)
            {
                return _currentCertificate;
            }

            LoadCertificate(certFilePath);
            return _currentCertificate;
        }
    }

    private string? ResolveCertificatePath()
    {
        if (string.IsNullOrEmpty(_certificatesPath))
        {
            _logger.LogWarning("Certificates path not initialized");
            return null;
        }
        
        return Path.Combine(_certificatesPath, "selravo-generated.pfx");
    }

    private void LoadCertificate(string certFilePath)
    {
        try
        {
            // The old certificate is retired only after the new one is read, so a failed load
            // leaves the previous certificate usable in the cache. Retired certificates may still
            // be in use by a TLS handshake, so they are disposed with the service.
            var previousCertificate = _currentCertificate;

            var password = SelravoCertificateStore.LoadCertificatePassword(certFilePath, _configuration);
            // If the password lookup or this read throws, the load time and reload flag keep their
            // old values, so whatever triggered this load still holds and the next GetCertificate
            // tries again.
            _currentCertificate = new X509Certificate2(certFilePath, password, X509KeyStorageFlags.Exportable);
            if (previousCertificate != null)
                _retiredCertificates.Add(previousCertificate);
            _lastLoadTime = File.GetLastWriteTimeUtc(certFilePath);
            _reloadRequired = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Certificates failed to load certificate from {Path}: {Exception}", certFilePath, ex.Message);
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
