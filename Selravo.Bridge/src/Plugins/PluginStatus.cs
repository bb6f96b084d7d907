using Selravo.Core.UI.Contracts;

namespace Selravo.Bridge.Plugins;

/// <summary>One row of <c>GET /api/bridge/plugins</c>.</summary>
public sealed record PluginStatus(
    string InstanceId,
    string TypeName,
    string DirectoryName,
    long BindingVersion,
    PluginInstanceStatus Status,
    int SubscriptionCount);
