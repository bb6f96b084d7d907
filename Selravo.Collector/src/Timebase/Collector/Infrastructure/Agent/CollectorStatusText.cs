/*
 * Turns a collector's config and its supervisor runtime entry into a status and a one-line
 * description.
 */
using Selravo.Core.Plugins;
using Selravo.Core.UI.Contracts;

namespace Selravo.Collector.Infrastructure.Agent;

internal static class CollectorStatusText
{
    public static PluginInstanceStatus For(CollectorSupervisor manager, CollectorInstanceConfig config) =>
        PluginStatusMapper.ToStatus(manager.Runtime.GetValueOrDefault(config.Id), config.Active);

    public static string Describe(PluginInstanceStatus status)
    {
        var reason = PluginStatusMapper.Reason(status);
        // Appends the reason after a colon only when it is non-empty.
        return string.IsNullOrEmpty(reason)
            ? PluginStatusMapper.Label(status.Overall)
            : PluginStatusMapper.Label(status.Overall) + ": " + reason;
    }
}
