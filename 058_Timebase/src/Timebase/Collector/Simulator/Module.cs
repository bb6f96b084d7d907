using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Timebase.Collector.Abstractions;
using Timebase.Core.Plugins.Abstractions;

namespace Timebase.Collector.Simulator;

/// <summary>
/// Host-facing factory: binds the plug-in's settings section and builds one Plugin per collector
/// instance.
/// </summary>
public sealed class Module : ICollectorPluginModule
{
	public string TypeName => "Simulator";

	public ICollectorPlugin Create(ICollectorPluginContext context)
	{
		var settings = context.Settings.BindSettings<Settings>();
		return new Plugin(context.LoggerFactory.CreateLogger<Plugin>(), settings, context.DataPath);
	}
}
