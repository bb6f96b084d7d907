using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Plugins;

// Thin orchestration wrapper around the generic Selravo.Core.Plugins.PluginHost.
// Plugin discovery, reloading and unloading live in the shared runtime.
public sealed class ExplorerSourceHost : IAsyncDisposable
{
    /// <summary>
    /// Hands the reload callbacks straight to the shared runtime; this wrapper adds only the
    /// shared-assembly list and the file watcher.
    /// </summary>
    public ExplorerSourceHost(
        string pluginsRoot,
        Func<ReloadedBindings<ISourcePluginModule>, CancellationToken, Task> onBindingsChanged,
        Func<ModuleBinding<ISourcePluginModule>, bool> isBindingInUse,
        ILoggerFactory loggerFactory)
    {
        _pluginsRoot = pluginsRoot;
        // The category string is fixed rather than taken from the type, so log filtering keys on
        // this exact name.
        _log = loggerFactory.CreateLogger("Selravo.Explorer.Plugins.ExplorerSourceHost");
        var opts = new PluginHostOptions { PluginsPath = pluginsRoot };
        _host = new PluginHost<ISourcePluginModule>(
            opts, SharedAssemblies, onBindingsChanged, isBindingInUse, loggerFactory);
    }

    // pluginsRoot is the root folder the plugins are loaded from and watched in.
    private readonly PluginHost<ISourcePluginModule> _host;
    private readonly string _pluginsRoot;
    private readonly ILogger _log;

    // ── File-system hot-reload (started and stopped on demand)
    private PluginFileWatcher? _watcher;

    // Assemblies the host loads from the parent process rather than each plugin
    // context: the plugin wire contract plus the plugin framework itself. Once
    // shared, every context (parent and plugin) references them as the SAME
    // Assembly instance, so plugin types are visible and type identity holds.
    private static readonly IReadOnlyList<string> SharedAssemblies =
        new List<string>
        {
            "Selravo.Explorer.Source.Abstractions",
            "Selravo.Explorer.Shared",
            "Selravo.Core.Domain",
            "Selravo.Core.UI.Abstractions",
            // Plug-in settings carry ConnectionAuthMode, which the host reflects on.
            "Selravo.Core.Auth",
        }
        .Concat(PluginFrameworkAssemblies.All)
        .ToArray();

    public Task InitializeAsync(CancellationToken ct) => _host.InitializeAsync(ct);

    /// <summary>
    /// Copies the module values into a new list, so callers get a snapshot rather than a live view
    /// of the host's map.
    /// </summary>
    public IReadOnlyList<ISourcePluginModule> GetModules() => _host.GetModules().Values.ToList();

    // Version of a type's live binding; 0 if the type has no live binding.
    public long GetBindingVersion(string typeName)
        => _host.TryGetBinding(typeName, out var binding) ? binding.Version : 0;

    // The runtime owns the reload sequence. See PluginHost.ReloadDirectoryAsync.
    public Task ReloadDirectoryAsync(string directoryName, CancellationToken ct)
        => _host.ReloadDirectoryAsync(directoryName, ct);

    // Old contexts awaiting unloading.
    public IReadOnlyList<UnloadingContextStatus> GetUnloadStatuses() => _host.GetUnloadStatuses();

    public void ForceUnloadSweep() => _host.ForceUnloadSweep();

    // Starts the file-system watcher. Returns false if the watcher could not start.
    public bool StartHotReload()
    {
        // Every call builds a new watcher and overwrites the field, so calling this twice without
        // stopping first leaves the earlier watcher running unreferenced.
        _watcher = new PluginFileWatcher(
            _pluginsRoot,
            TimeSpan.FromMilliseconds(500),
            (directoryName, ct) => ReloadDirectoryAsync(directoryName, ct),
            _log);

        // A watcher that fails to start stays assigned, so a later StopHotReloadAsync still stops
        // and disposes it.
        var started = _watcher.Start();
        if (!started)
            _log.LogWarning(
                "Explorer could not start the plugin file watcher for {Root}; runtime hot-reload is disabled.",
                _pluginsRoot);
        return started;
    }

    // Stops and disposes the file-system watcher, if one is running.
    public async Task StopHotReloadAsync()
    {
        // The exchange hands the watcher to only one caller, so concurrent or repeated stops never
        // dispose it twice.
        var watcher = Interlocked.Exchange(ref _watcher, null);
        if (watcher is null) return;
        await watcher.StopAsync();
        await watcher.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // The watcher stops before the host is disposed, so no change event can start a reload
        // against a disposed host.
        await StopHotReloadAsync();
        await _host.DisposeAsync();
    }
}
