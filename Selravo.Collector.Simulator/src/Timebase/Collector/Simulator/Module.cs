/*
 * Exposes the Simulator collector type to the plugin host. Create binds the context's raw settings
 * into Settings and passes them to a new Plugin, together with a logger typed for Plugin and the
 * context's data path. That Plugin then does all further work.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector.Simulator;

public sealed class Module : ICollectorPluginModule, IResettablePlugin<ICollectorPluginContext>
{
	public string TypeName => "Simulator";

	/// <summary>
	/// The settings a new or reset Simulator instance starts from.
	/// </summary>
	public IReadOnlyList<PluginSettingsExample> Examples =>
	[
		new("lines", "Two lines", "Two lines, a random temperature each, one day of backfill",
			"""{"Backfill":1,"Sequences":{"Lines":{"Map":[{"Name":"Line","Data":"1-2"}],"Steps":[{"Value":"1","Duration":"1"}],"Tags":[{"Name":"Line[Line].Temp","Values":["random(0,100)"]}]}}}"""),
	];

	public ICollectorPlugin Create(ICollectorPluginContext context)
	{
		var settings = context.Settings.BindSettings<Settings>();
		return new Plugin(context.LoggerFactory.CreateLogger<Plugin>(), settings, context.DataPath);
	}
}
