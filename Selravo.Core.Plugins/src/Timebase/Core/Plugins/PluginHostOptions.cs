using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Core.Plugins;

/// <summary>Options controlling where a <see cref="PluginHost{TModule}"/> discovers plugins and how it reloads them.</summary>
public sealed class PluginHostOptions
{
    /// <summary>
    /// Root folder containing one subdirectory per plugin, relative to the application base
    /// directory unless rooted. Defaults to <c>"Plugins"</c>.
    /// </summary>
    public string PluginsPath { get; set; } = "Plugins";

    /// <summary>Interval between unload-watchdog sweeps over superseded load contexts. Defaults to 30 seconds.</summary>
    public TimeSpan UnloadWatchdogInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// After this long, a superseded load context that has not been collected is reported
    /// by the unload watchdog. Defaults to two minutes.
    /// </summary>
    public TimeSpan UnloadDeadline { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Debounce window applied to filesystem events for plugin directories,
    /// so a multi-file build doesn't trigger N reloads. Defaults to 500 ms.
    /// </summary>
    public TimeSpan FileWatcherDebounce { get; set; } = TimeSpan.FromMilliseconds(500);
}
