using System;
using System.IO;
using System.Runtime;

namespace Selravo.Bridge.Plugins;

/// <summary>
/// Configuration for the runtime plugin manager. Bound from config (<c>PluginManager</c>).
/// </summary>
public sealed class PluginManagerOptions
{
    /// <summary>Directory scanned for plugin DLLs. Relative paths resolve against the working directory.</summary>
    public string PluginsPath { get; set; } = "Plugins";

    /// <summary>Grace period granted to <see cref="IAsyncDisposable.DisposeAsync"/> before escalating.</summary>
    public TimeSpan DisposeGracePeriod { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Ceiling on a single factory invocation during activation/reload. Bounds a factory that hangs.</summary>
    public TimeSpan CreateTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>Cadence at which <see cref="PluginManager"/> walks the long-lived <see cref="System.Runtime.Loader.AssemblyLoadContext"/>.</summary>
    public TimeSpan UnloadWatchdogInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Upper bound on how long a single watchdog walk waits for a retired generation to finish unloading.</summary>
    public TimeSpan UnloadDeadline { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>Settling window applied before a filesystem change triggers a plugin reload. Bursts coalesce.</summary>
    public TimeSpan FileWatcherDebounce { get; set; } = TimeSpan.FromMilliseconds(500);
}
