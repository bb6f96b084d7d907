/*
 * Builds the four OPC UA certificate store locations: own, issuer, trusted and rejected. On
 * Windows it returns fixed paths under a %CommonApplicationData% placeholder that is not expanded
 * here; elsewhere it nests four folders under the given certificates path.
 */
using System.IO;

namespace Selravo.Connect.OPCFoundation.OpcUa;

internal sealed record OpcUaCertificateStores(
    string Own,
    string Issuer,
    string Trusted,
    string Rejected)
{
    public static OpcUaCertificateStores Defaults(string certificatesPath, bool isWindows)
    {
        // On Windows certificatesPath is ignored entirely.
        if (isWindows)
        {
            return new OpcUaCertificateStores(
                "%CommonApplicationData%\\OPC Foundation\\CertificateStores\\MachineDefault",
                "%CommonApplicationData%\\OPC Foundation\\CertificateStores\\UA Certificate Authorities",
                "%CommonApplicationData%\\OPC Foundation\\CertificateStores\\UA Applications",
                "%CommonApplicationData%\\OPC Foundation\\CertificateStores\\RejectedCertificates");
        }

        // For example, certificatesPath "/data/certs" on Linux gives
        // "/data/certs/opcua/pki/trusted" for the trusted store.
        string pkiBase = Path.Combine(certificatesPath, "opcua", "pki");
        return new OpcUaCertificateStores(
            Path.Combine(pkiBase, "own"),
            Path.Combine(pkiBase, "issuer"),
            Path.Combine(pkiBase, "trusted"),
            Path.Combine(pkiBase, "rejected"));
    }
}
