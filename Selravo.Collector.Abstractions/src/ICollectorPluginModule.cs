using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector.Abstractions;

/// <summary>
/// Loader-facing entry point for a collector plugin DLL. Implementations live in
/// per-protocol libraries and are discovered by the host's plugin loader.
/// </summary>
public interface ICollectorPluginModule : IPluginModule
{
    /// <summary>
    /// Constructs the per-instance <see cref="ICollectorPlugin"/> the host runs as part of
    /// the historian's collector pipeline. The host owns lifecycle (start/dispose); the
    /// module only supplies the implementation.
    /// </summary>
    /// <param name="context">
    /// Construction context handed down by the host: instance id, settings section,
    /// scoped logger factory, data path and certificates path.
    /// </param>
    /// <returns>
    /// A fully configured but NOT YET STARTED plugin instance.
    /// </returns>
    ICollectorPlugin Create(ICollectorPluginContext context);
}
