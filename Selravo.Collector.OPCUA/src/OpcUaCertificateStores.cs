/*
 * Chooses the client's four OPC UA certificate store locations: own, issuer, trusted and rejected.
 * On Windows they are fixed folders under the OPC Foundation CertificateStores tree, written with
 * an unexpanded %CommonApplicationData% token. Elsewhere they are subfolders of opcua/pki under
 * the given certificates path.
 */
using Opc.Ua;
using Opc.Ua.Configuration;

namespace Selravo.Collector.OPCUA;

internal sealed record OpcUaCertificateStores(string Own, string Issuer, string Trusted, string Rejected)
{
  public static OpcUaCertificateStores Defaults(string certificatesPath, bool isWindows)
  {
    if (isWindows)
    {
      return new OpcUaCertificateStores(
        @"%CommonApplicationData%\OPC Foundation\CertificateStores\MachineDefault",
        @"%CommonApplicationData%\OPC Foundation\CertificateStores\UA Certificate Authorities",
        @"%CommonApplicationData%\OPC Foundation\CertificateStores\UA Applications",
        @"%CommonApplicationData%\OPC Foundation\CertificateStores\RejectedCertificates");
    }

    // certificatesPath is used only on this branch; for example "/data/certs" gives
    // "/data/certs/opcua/pki/own" for the own store.
    var opcUaRoot = Path.Combine(certificatesPath, "opcua", "pki");

    return new OpcUaCertificateStores(
      Path.Combine(opcUaRoot, "own"),
      Path.Combine(opcUaRoot, "issuer"),
      Path.Combine(opcUaRoot, "trusted"),
      Path.Combine(opcUaRoot, "rejected"));
  }
}
