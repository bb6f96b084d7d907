using Microsoft.AspNetCore.Http;

using Serilog;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Selravo.Pulse.Application.Certificates;

namespace Selravo.Pulse.Services.Certificates;

/// <summary>
/// Service for managing Pulse's SSL/TLS certificate lifecycle.
/// </summary>
public interface IPulseCertificateService : IDisposable
{
    /// <summary>
    /// Event fired when certificate changes are detected.
    /// This can be used to refresh the application without a full restart.
    /// </summary>
    event EventHandler<CertificateChangedEventArgs>? CertificateChanged;

    /// <summary>
    /// Gets the current certificate information.
    /// </summary>
    PulseCertificateInfo GetCurrentCertificate();

    /// <summary>
    /// Checks if the certificate file has been modified and reloads if necessary.
    /// </summary>
    bool DetectAndReloadCertificate();

    /// <summary>
    /// Generates a new certificate with the specified parameters.
    /// </summary>
    Task<PulseCertificateInfo> GenerateCertificateAsync(GenerateCertificateRequest request);

    /// <summary>
    /// Exports the current certificate in the specified format.
    /// </summary>
    Task<byte[]> ExportCertificateAsync(string format);
    
    /// <summary>
    /// Replaces the current certificate with new certificate data.
    /// </summary>
    /// <param name="certificateData">PKCS12 certificate data</param>
    /// <param name="password">Password for the certificate (optional)</param>
    /// <returns>Information about the replaced certificate</returns>
    Task<PulseCertificateInfo> ReplaceCertificateAsync(byte[] certificateData, string? password = null);
    
}
