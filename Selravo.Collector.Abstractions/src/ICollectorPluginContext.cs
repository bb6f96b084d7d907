using Selravo.Core.Plugins.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Selravo.Collector.Abstractions;

/// <summary>
/// Narrowed plugin context for collector plugins. Exposes the per-plugin <c>Id</c>
/// and the hydrated <c>Settings</c> section in addition to the base
/// <see cref="IConfigurablePluginContext"/> contract.
/// </summary>
public interface ICollectorPluginContext : IConfigurablePluginContext
{
    /// <summary>
    /// Stable plugin instance identifier.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Configuration section the plugin reads its raw values from. The plugin is
    /// responsible for binding and validating its own settings record.
    /// </summary>
    IConfigurationSection Settings { get; }

    /// <summary>
    /// Logger factory scoped to this plugin instance.
    /// </summary>
    ILoggerFactory LoggerFactory { get; }

    /// <summary>
    /// Resolved on-disk directory where this plugin instance should write its
    /// protocol buffer files.
    /// </summary>
    string DataPath { get; }

    /// <summary>
    /// Directory where X.509 certificates used by this plugin are stored.
    /// Used for certificate lookup when secure communication is configured.
    /// </summary>
    string CertificatesPath { get; }

    /// <summary>
    /// Exposes <see cref="Settings"/> as the configurable section.
    /// </summary>
    IConfiguration? IConfigurablePluginContext.Section => Settings;

    /// <summary>
    /// Returns a no-op registration handle; collectors only need startup configuration.
    /// </summary>
    IDisposable OnConfigChange(Action<IConfiguration> handler) =>
        NoOpRegistration.Instance;
}

/// <summary>
/// Stateless, so one shared instance serves every registration and disposing it any number of times
/// has no effect.
/// </summary>
internal sealed class NoOpRegistration : IDisposable
{
    public static readonly NoOpRegistration Instance = new();
    public void Dispose() { }
}
