using Microsoft.Extensions.Logging;
using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector.SparkplugB;

/// <summary>
/// Host-facing factory: binds the plug-in's settings section and builds one Sparkplug B host
/// application client per collector instance.
/// </summary>
public sealed class Module : ICollectorPluginModule
{
    public string TypeName => "SparkplugB";

    public ICollectorPlugin Create(ICollectorPluginContext context)
    {
        // Settings are bound once at creation, so later settings changes take effect only in a
        // newly created plugin.
        var settings = PluginSettings.BindSettings<Settings>(context.Settings);
        return new Plugin(context.LoggerFactory.CreateLogger<Plugin>(), settings, context.DataPath, context.Health, context.Connection);
    }
}
