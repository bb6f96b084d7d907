/*
 * Ties one running plugin instance to its module, context, type, directory and binding version.
 */
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Plugins;

internal sealed record PluginInstanceRecord(
    string InstanceId,
    string TypeName,
    string DirectoryName,
    long BindingVersion,
    IBridgePluginModule Module,
    BridgePluginContext Context,
    IBridgePlugin Instance);
