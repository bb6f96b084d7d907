/*
 * Keeps a file watcher on the plugins root for the host's lifetime and turns each debounced
 * per-directory change into a supervisor reload of that directory. ExecuteAsync resolves the root,
 * builds the watcher with the configured debounce and the reload callback, and starts it. It then
 * returns at once, so host startup does not wait on it. StopAsync disposes the watcher before the
 * base stop runs.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Selravo.Core.Configuration;
using Selravo.Core.Plugins;

namespace Selravo.Bridge.Plugins;

/// <summary>
/// Live plugin reload: watches the plugins root and hands every per-directory change to
/// <see cref="BridgeSupervisor.ReloadPluginDirectoryAsync"/>.
/// </summary>
public sealed class PluginFileWatcherHostedService : BackgroundService
{
    private readonly BridgeSupervisor _manager;
    private readonly PluginManagerOptions _options;
    private readonly ILogger<PluginFileWatcherHostedService> _log;
    private PluginFileWatcher? _watcher;

    public PluginFileWatcherHostedService(BridgeSupervisor manager,
                                          IOptions<PluginManagerOptions> options,
                                          ILogger<PluginFileWatcherHostedService> log)
    {
        _manager = manager;
        _options = options.Value;
        _log = log;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var plugins = ResolvePluginsRoot();
        _watcher = new PluginFileWatcher(
            plugins,
            _options.FileWatcherDebounce,
            OnDirectoryChangedAsync,
            _log);

        // A false Start only disables live reload: the service still completes normally and never
        // retries.
        if (!_watcher.Start())
        {
            _log.LogWarning("Plugins root '{Root}' does not exist and could not be created; live reload disabled.", plugins);
        }
        else
        {
            _log.LogInformation("Plugin file watcher active on '{Root}'.", plugins);
        }
        // The watcher stays held in _watcher until StopAsync disposes it.
        return Task.CompletedTask;
    }

    private async Task OnDirectoryChangedAsync(string directoryName, CancellationToken cancellationToken)
    {
        // Failures, cancellations included, are logged here, so a failed reload never propagates
        // back into the watcher.
        try
        {
            _log.LogInformation("Plugin directory '{Directory}' changed; reloading.", directoryName);
            await _manager.ReloadPluginDirectoryAsync(directoryName, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Reload of plugin directory '{Directory}' failed.", directoryName);
        }
    }

    /// The configured plugins path, else the default <c>Plugins</c>.
    private string ResolvePluginsRoot()
        => SelravoPathResolver.Resolve(
               string.IsNullOrWhiteSpace(_options.PluginsPath) ? "Plugins" : _options.PluginsPath,
               "Bridge", "Plugins");

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The null check skips disposal on a repeat stop or if ExecuteAsync never ran, and
        // clearing the field prevents a second dispose.
        if (_watcher is not null)
        {
            await _watcher.DisposeAsync().ConfigureAwait(false);
            _watcher = null;
        }
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}
