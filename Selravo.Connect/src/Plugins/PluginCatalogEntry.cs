namespace Selravo.Connect.Plugins;

/// <summary>
/// One loaded connector plugin type as the catalogue lists it.
/// </summary>
public sealed record PluginCatalogEntry(
    string TypeName,
    string DisplayName,
    string Description,
    string? Category,
    string? DocsUrl,
    string AssemblyName,
    string AssemblyVersion,
    bool HasSchema,
    bool SupportsTest);
