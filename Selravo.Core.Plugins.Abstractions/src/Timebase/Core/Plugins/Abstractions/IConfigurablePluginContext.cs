using Microsoft.Extensions.Configuration;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>PLG-05: plugin context exposing its configuration subtree.</summary>
public interface IConfigurablePluginContext : IPluginContext
{
    /// <summary>Configuration section scoped to this plugin.</summary>
    IConfiguration Section { get; }

    /// <summary>
    /// Invoked when the host decides the configuration changed enough that the
    /// plugin should reload.
    /// </summary>
    IDisposable OnConfigChange(Action<IConfiguration> handler);
}
