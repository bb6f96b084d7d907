using System.Security.Cryptography;
using System.Text;
using Selravo.Core.Auth;
using Selravo.Core.Configuration;
using Selravo.Historian.Client;

namespace Selravo.Collector;

/// <summary>
/// The collector's naming and identity for its links to historians: the label the link status
/// and failure messages show, the connection name the historian client reports with, the
/// fingerprint of a link's credentials, and this host's own Pulse identity.
/// </summary>
internal static class HistorianLinkAuth
{
    /// <summary>The page a historian link's authentication is configured on.</summary>
    internal const string HistoriansPage = "Historians";

    /// <summary>How a historian link is named to an operator.</summary>
    internal static string Label(string name) => $"Historian '{name}'";

    /// <summary>The name and settings page the historian client uses in its failure messages.</summary>
    internal static ClientConnectionName ConnectionName(string name) => new(Label(name), HistoriansPage);

    /// <summary>
    /// A hash of everything the link authenticates with: its mode, client, secret and identity
    /// provider, plus the host's own identity when the link signs in as this host. Only the
    /// SHA-256 digest leaves, so no secret appears in it.
    /// </summary>
    internal static string Fingerprint(AuthConfig? auth, PulseHostIdentity? host)
    {
        var fingerprint = string.Join('\n',
            auth?.Mode, auth?.ClientId, ConnectionAuthFingerprint.HashSecret(auth?.ClientSecret),
            auth?.IdP?.Host, auth?.IdP?.Port, auth?.IdP?.UseTls,
            ConnectionAuthFingerprint.HostPart(auth?.Mode ?? ConnectionAuthMode.Off, host));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));
    }

    /// <summary>This collector's sign-in identity, read from its settings.</summary>
    internal static PulseHostIdentity HostIdentity(IConfiguration configuration) =>
        PulseConnection.HostIdentity(configuration, "Collector");
}
