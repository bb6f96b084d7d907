using Selravo.Core.Auth;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Client;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Maps the provider's on-disk configuration onto the upstream client's auth model. The two are kept the same shape,
/// so the translation is mechanical.
/// </summary>
public static class HistorianSourceAuth
{
    public static AuthConfig ToClientAuth(HistorianAuthConfig? own)
    {
        if (own is null)
        {
            // No configured auth means connecting without authentication.
            return new AuthConfig { Mode = ConnectionAuthMode.Off };
        }

        return new AuthConfig
        {
            Mode = own.Mode,
            ClientId = own.ClientId,
            ClientSecret = own.ClientSecret,
            IdP = own.IdP is null
                ? new IdPConfig()
                : new IdPConfig { Host = own.IdP.Host, Port = own.IdP.Port, UseTls = own.IdP.UseTls },
        };
    }

    /// <summary>
    /// Null host identity passes through as null.
    /// </summary>
    public static PulseHostIdentity? ToCoreIdentity(HostPulseIdentity? host) =>
        host is null
            ? null
            : new PulseHostIdentity(host.Enabled, host.ClientId, host.ClientSecret, host.IdPHost, host.IdPPort, host.IdPUseTls);
}
