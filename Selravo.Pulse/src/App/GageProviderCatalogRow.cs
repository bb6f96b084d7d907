using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.App;

/// <summary>
/// One configured provider for the "Browse providers &amp; models" catalog, with its wire,
/// endpoint, enabled state, model count and optional default model.
/// </summary>
public sealed record GageProviderCatalogRow(
    string Id,
    string DisplayName,
    GageWire Wire,
    string Endpoint,
    bool Enabled,
    int ModelCount,
    string? DefaultModelId = null,
    bool DefaultIsExplicit = false)
{
}
