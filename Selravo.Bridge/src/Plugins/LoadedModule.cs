using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Plugins;

/// <summary>One row of <c>GET /api/bridge/plugins/modules</c> - an enumerated plugin assembly.</summary>
public sealed record LoadedModule(
    string TypeName,
    string DirectoryName,
    long Version,
    string DisplayName,
    string Description,
    string Category,
    string DocsUrl,
    string AssemblyName,
    string AssemblyVersion);
