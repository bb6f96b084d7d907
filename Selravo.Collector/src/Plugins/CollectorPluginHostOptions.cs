namespace Selravo.Collector.Plugins;

/// <summary>
/// Options for the <see cref="CollectorPluginHost"/> plugin directory host.
/// </summary>
public sealed class CollectorPluginHostOptions
{
	/// <summary>
	/// Root the collector scans for plugin directories. Defaults to <c>Plugins</c>;
	/// relative paths resolve under the collector component root.
	/// </summary>
	public string PluginsPath { get; set; } = "Plugins";

	/// <summary>
	/// How often the core unload watchdog re-probes retired generations still outstanding after a
	/// retirement. Retired contexts are collectible, so the watchdog can unload them once no object
	/// from the context is rooted.
	/// </summary>
	public TimeSpan UnloadWatchdogInterval { get; set; } = TimeSpan.FromSeconds (30);

	/// <summary>
	/// Stuck deadline for the unload watchdog: a context still
	/// not unloaded past this grace leaves the Unloading Contexts pending set and counts as
	/// LEAKED under a distinct event with its roots.
	/// </summary>
	public TimeSpan UnloadDeadline { get; set; } = TimeSpan.FromMinutes (2);

	/// <summary>
	/// Debounce window for plugin filesystem events (<see cref="CollectorPluginFileWatcher"/> passes this to `PluginFileWatcher`):
	/// a dropped bundle triggers one reload,
	/// not one per file, and intra-directory event bursts (a deploy writing several plugin dlls at once) coalesce
	/// into one reconcile per debounce window.
	/// </summary>
	public TimeSpan FileWatcherDebounce { get; set; } = TimeSpan.FromMilliseconds (500);
}
