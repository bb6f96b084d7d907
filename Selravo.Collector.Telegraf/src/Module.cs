/*
 * Builds a Telegraf Plugin from a collector context by binding its settings, then passing them
 * with a typed logger and the data path.
 */
using Microsoft.Extensions.Logging;

using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector.Telegraf;

/// <inheritdoc />
public sealed class Module : ICollectorPluginModule
{
    /// <inheritdoc />
    public string TypeName => "Telegraf";

    /// <inheritdoc />
    public ICollectorPlugin Create( ICollectorPluginContext context )
    {
        var settings = PluginSettings.BindSettings<Settings>( context.Settings );

        // The module holds no state, so each call returns a new Plugin.
        return new Plugin( context.LoggerFactory.CreateLogger<Plugin>(), settings, context.DataPath );
    }
}
