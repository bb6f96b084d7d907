/*
 * Reads the connection settings for the "Explorer" product from configuration and copies their
 * auth flag, client credentials, host, port and TLS flag into a HostPulseIdentity.
 */
using Microsoft.Extensions.Configuration;
using Selravo.Core.Configuration;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Explorer.Services;

internal static class HostPulseIdentityFactory
{
    public const string Product = "Explorer";

    public static HostPulseIdentity FromConfiguration(IConfiguration configuration)
    {
        var c = PulseConnection.FromConfiguration(configuration, Product);

        return new HostPulseIdentity(
            c.AuthEnabled,
            c.ClientId,
            c.ClientSecret,
            c.Host,
            c.Port,
            c.UseTls);
    }
}
