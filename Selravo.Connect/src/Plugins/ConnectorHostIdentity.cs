using Selravo.Core.Configuration;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Plugins;

internal static class ConnectorHostIdentity
{
    public const string Product = "Connect";

    /// <summary>
    /// Reads the shared Pulse connection settings under the "Connect" product name and copies
    /// them into the plugin-facing identity.
    /// </summary>
    public static HostPulseIdentity From(IConfiguration configuration)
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
