using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector.Simulator;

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
