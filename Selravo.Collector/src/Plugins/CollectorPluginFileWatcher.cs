using Selravo.Core.Configuration;
using Selravo.Core.Plugins;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Selravo.Collector.Plugins;

/// <summary>
/// Host watcher for the collector: rather than tracking individual DLLs this watches the
/// plugins root for <b>top-level directory changes only</b>.
///
/// Refresh contract (the deliberate one - keep stable):
/// any change to a top-level directory inside the plugins root (a dropped zip's directory, a
/// manual copy into <c>/Plugins/&lt;Name&gt;/</c>, or a deletion)
/// triggers a debounced reload of that one plugin directory; the watcher never
/// monitors a stored plugin DLL directly. Two consumers build on that contract:
///
/// * The management line drives refresh from a successful management operation
///   through the host.
/// * PROD hot reload (a deployed zip) is <em>handled</em>, not just observed:
///   <see cref="OnDirectoryChangedAsync"/> hands the debounced callback straight to
///   <see cref="CollectorPluginHost.ReloadPluginDirectoryAsync"/>, which delegates to the
///   cores <c>PluginHost.ReloadDirectoryAsync</c>. In a multi-module plugin directory the
///   core's disable check keeps every dll loaded until the last member is disabled - no
///   <c>isModuleInUse</c> deferral is needed to make the
///   directory-changed contract fully covered.
/// </summary>
public sealed class CollectorPluginFileWatcher : BackgroundService
{
	private readonly CollectorPluginHost _manager;
	private readonly CollectorPluginHostOptions _options;
	private readonly ILogger<CollectorPluginFileWatcher> _log;
	private PluginFileWatcher? _watcher;

	/// <summary>Creates the watcher; it starts when the host runs it.</summary>
	public CollectorPluginFileWatcher (CollectorPluginHost manager, IOptions<CollectorPluginHostOptions> options, ILogger<CollectorPluginFileWatcher> log)
	{
		_manager = manager;
		_options = options.Value;
		_log = log;
	}

	/// <summary>
	/// Arms the plugins root's filesystem watcher (walking the tree to arm every existing directory), and
	/// logs the watched root to the host's feed.
	/// </summary>
	protected override Task ExecuteAsync (CancellationToken stoppingToken)
	{
		// Resolved once per run; a changed PluginsPath option only takes effect after the host
		// restarts this service.
		string root = ResolvePluginsRoot();
		_watcher = new PluginFileWatcher (
			root,
			_options.FileWatcherDebounce,
			// Hand the debounced callback straight through to the host-built
			// per-directory reload callback: ReloadPluginDirectoryAsync delegates to
			// PluginHost.ReloadDirectoryAsync, where the cores disable check keeps the
			// whole directory loaded until its last member is disabled.
			(directoryName, cancellationToken) => OnDirectoryChangedAsync (directoryName, cancellationToken),
			_log);
		// Start returns false only when the root is missing and cannot be created; the service
		// then finishes without a watcher, and the host keeps running with live reload off.
		if (!_watcher.Start ())
		{
			_log.LogWarning ("Plugins root '{Root}' does not exist and could not be created; live reload disabled.", root);
			return Task.CompletedTask;
		}
		_log.LogInformation ("Collector plugin file watcher active on '{Root}'.", root);
		return Task.CompletedTask;
	}

	/// <summary>
	/// The debounced callback handed at-construction to the watcher: reload the one plugin
	/// directory whose top-level directory changed. The directory-name shape (contained in
	/// the plugins root, not the root itself) is guaranteed by the watcher, so the cores
	/// directory heal is safe.
	/// </summary>
	private async Task OnDirectoryChangedAsync (string directoryName, CancellationToken cancellationToken)
	{
		// Exceptions are logged and swallowed so one failed directory reload cannot fault the
		// watcher's callback loop or stop later reloads.
		try
		{
			_log.LogInformation ("Plugin directory '{Directory}' changed; reloading.", directoryName);
			await _manager.ReloadPluginDirectoryAsync (directoryName, cancellationToken).ConfigureAwait (false);
		}
		catch (Exception ex)
		{
			_log.LogError (ex, "Reload of plugin directory '{Directory}' failed.", directoryName);
		}
	}

	/// <summary>
	/// A blank or whitespace PluginsPath falls back to "Plugins", so the resolver always receives a
	/// non-empty relative or absolute path.
	/// </summary>
	private string ResolvePluginsRoot ()
	{
		string raw = string.IsNullOrWhiteSpace (_options.PluginsPath) ? "Plugins" : _options.PluginsPath!;
		return SelravoPathResolver.Resolve (raw, "Collector", "Plugins");
	}

	/// <summary>Stops the watcher on host shutdown.</summary>
	public override async Task StopAsync (CancellationToken cancellationToken)
	{
		// The watcher is disposed before the base stop and then nulled, so a second StopAsync call
		// skips it instead of disposing twice.
		if (_watcher is not null)
		{
			await _watcher.DisposeAsync ().ConfigureAwait (false);
			_watcher = null;
		}
		await base.StopAsync (cancellationToken).ConfigureAwait (false);
	}
}
