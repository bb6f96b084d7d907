using System.Security.Cryptography.X509Certificates;
using Selravo.Pulse.Application.Certificates;
using Selravo.Core.Certificates;

namespace Selravo.Pulse.App;

/// <summary>
/// Maps X509Certificate2 to PulseCertificateInfo.
/// Extracts certificate metadata for display without exposing the private key.
/// </summary>
public static class CertificateInfoMapper
{
    /// <summary>
    /// Maps an X509Certificate2 to PulseCertificateInfo.
    /// </summary>
    /// <param name="certificate">The X509Certificate2 to map.</param>
    /// <param name="now">Optional override for the current time.</param>
    /// <returns>PulseCertificateInfo with certificate metadata.</returns>
    public static PulseCertificateInfo Map(X509Certificate2 certificate, DateTime? now = null)
    {
        // A null certificate throws here, before any property is read.
        ArgumentNullException.ThrowIfNull(certificate);

        // NotAfter and NotBefore are in local time, while this defaults to UTC. A passed-in value
        // is used as given, without conversion.
        var currentTime = now ?? DateTime.UtcNow;

        return new PulseCertificateInfo
        {
            Subject = certificate.Subject,
            Issuer = certificate.Issuer,
            SerialNumber = certificate.SerialNumber,
            NotBefore = certificate.NotBefore,
            NotAfter = certificate.NotAfter,
            Thumbprint = certificate.Thumbprint,
            DnsNames = SelravoCertificateGenerator.GetDnsNamesFromCertificate(certificate),
            IsValid = (certificate.NotAfter > currentTime),
            DaysUntilExpiration = (int)(certificate.NotAfter - currentTime).TotalDays,
            IsInstalledInTrustStore = SelravoCertificateStore.IsInTrustStore(certificate, StoreLocation.LocalMachine)
        };
    }
}
