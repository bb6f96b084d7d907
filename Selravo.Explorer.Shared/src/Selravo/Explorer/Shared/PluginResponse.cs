using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Wire shape for one row of the plugin catalog.
///
/// Flat by design: nested metadata is not surfaced, which keeps the wire
/// payload small.
/// </summary>
[WireContract]
public sealed record PluginResponse(
    string TypeName,
    string DisplayName,
    string Description,
    string Category,
    string DocsUrl,
    string AssemblyName,
    string AssemblyVersion,
    bool HasSchema,
    int InstanceCount,
    bool SupportsTest);
