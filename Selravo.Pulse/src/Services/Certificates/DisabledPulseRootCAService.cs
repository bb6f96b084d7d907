namespace Selravo.Pulse.Services.Certificates;

using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Stand-in for a root-CA service that is not configured. Registered in place of
/// <see cref="PulseRootCAService"/> when Pulse certificate auto-management is off
/// (Cert:Enabled = false). Every operation throws.
/// </summary>
internal sealed class DisabledPulseRootCAService : IPulseRootCAService
{
    private const string Message =
        "Certificate auto-management is disabled (Cert:Enabled = false).";

    public X509Certificate2 GetRootCA()
        => throw new InvalidOperationException(Message);

    public byte[] GetRootCAPublicCert()
        => throw new InvalidOperationException(Message);

    /// <summary>
    /// The nullable return is never reached; a call always throws rather than returning null.
    /// </summary>
    public byte[]? SignCertificateRequest(byte[] csrDer)
        => throw new InvalidOperationException(Message);

    public byte[]? SignPulseServerCertificateRequest(
        byte[] csrDer, int validityDays)
        => throw new InvalidOperationException(Message);
}
