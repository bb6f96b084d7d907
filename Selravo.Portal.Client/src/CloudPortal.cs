using Microsoft.Extensions.Configuration;

namespace Selravo.Portal.Client;

/// <summary>
/// Selravo's own cloud Portal: where the Portal is, nobody has to
/// configure it for a service to use it.
///
/// A service running on one server has no neighbour to ask, and the
/// healthy outcome is still to be told and reported on, so where
/// somebody hasn't pointed a service at a Portal, it is pointed at
/// this one.
/// </summary>
public static class CloudPortal
{
    /// <summary>
    /// The cloud Portal's host name.
    /// </summary>
    public const string Host = "service.example";

    public const int Port = 443;

    /// <summary>The cloud Portal is reached over TLS.</summary>
    public const bool UseTls = true;

    /// <summary>
    /// Whether a service's configuration may point it at another Portal.
    /// Off, so Portal settings are ignored where set.
    /// </summary>
    public const bool ConfigurationAllowed = false;

    /// <summary>
    /// Where a service takes its Portal from: the cloud Portal, unless
    /// configuration of it is allowed, and then what is configured, with
    /// the cloud Portal's own values for whatever isn't.
    /// </summary>
    public static (string Host, int Port, bool UseTls) Resolve(IConfiguration configuration, bool configurationAllowed = ConfigurationAllowed)
    {
        System.ArgumentNullException.ThrowIfNull(configuration);

        // With configuration off, every Portal key is ignored, even a partial one.
        if (!configurationAllowed)
        {
            return (Host, Port, UseTls);
        }

        // Each part falls back on its own, so setting only the host still keeps port 443 and TLS.
        return (
            configuration.GetValue<string>("Portal:Host") ?? Host,
            configuration.GetValue<int?>("Portal:Port") ?? Port,
            configuration.GetValue<bool?>("Portal:UseTls") ?? UseTls);
    }

    /// <summary>
    /// Whether there is a Portal endpoint to ignore at all, so a service
    /// refuses it only where there was one rather than everywhere.
    /// </summary>
    public static bool HasIgnoredSettings(IConfiguration configuration, bool configurationAllowed = ConfigurationAllowed)
    {
        System.ArgumentNullException.ThrowIfNull(configuration);
        // True only when configuration is refused and a Portal section exists, so a service warns
        // only where somebody set one.
        return !configurationAllowed && configuration.GetSection("Portal").Exists();
    }
}
