/*
 * Builds a newline-joined fingerprint of host-mode auth settings, with the client secret as
 * uppercase SHA-256 hex and never raw.
 */
namespace Selravo.Core.Auth;

using System.Security.Cryptography;
using System.Text;

public static class ConnectionAuthFingerprint
{
    public static string HashSecret(string? secret)
    {
        // A null secret yields empty text, unlike an empty secret, which still hashes to a full
        // digest.
        if (secret is null) return "";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
    }

    public static string HostPart(
        ConnectionAuthMode mode,
        PulseHostIdentity? host)
    {
        if (mode != ConnectionAuthMode.Host) return "";
        if (host is null) return "host:none";

        // A null UseTls counts as true, so it fingerprints the same as an explicit true.
        return string.Join('\n',
            "host",
            host.AuthEnabled,
            host.ClientId,
            HashSecret(host.ClientSecret),
            host.Host,
            host.Port,
            host.UseTls ?? true);
    }
}
