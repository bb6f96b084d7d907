using System.Security.Cryptography.X509Certificates;

namespace Selravo.Pulse.Services.Certificates;

/// <summary>
/// Service for managing the Pulse Root CA.
/// The Root CA is a static, long-living certificate authority that signs server certificates.
/// </summary>
public interface IPulseRootCAService
{
    /// <summary>
    /// Gets the Root CA certificate (including private key for signing).
    /// Throws if the Root CA cannot be loaded/created.
    /// </summary>
    X509Certificate2 GetRootCA();
    
    /// <summary>
    /// Gets the Root CA public certificate (without private key, for distribution).
    /// </summary>
    byte[] GetRootCAPublicCert();
    
    /// <summary>
    /// Signs a CSR using the Root CA.
    /// </summary>
    /// <param name="csrDer">CSR in DER format.</param>
    /// <returns>Signed certificate in DER format.</returns>
    byte[] SignCertificateRequest(byte[] csrDer);

    /// <summary>
    /// Signs a stamped CSR using Pulse's Root CA path.
    /// </summary>
    byte[] SignPulseServerCertificateRequest(byte[] csrDer, int validityDays);
}
