using Selravo.Core.Plugins;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Services;

/// <summary>
/// One registered source instance — the composed plugin model and its active instance.
/// </summary>
/// <remarks>
/// The unified type behind <c>PluginInstanceRegistry&lt;SourceInstance&gt;</c>.
/// </remarks>
/// <param name="Id">The registry-unique id.</param>
/// <param name="Module">The composed plugin model, or null when the instance has none.</param>
/// <param name="Instance">The active plugin instance.</param>
internal sealed record SourceInstance(
    string Id,
    ISourcePluginModule? Module,
    ISourcePlugin Instance);

/// <summary>
/// Queries over the unified source instance registry.
/// </summary>
internal static class SourceInstanceRegistryExtensions
{
    /// <summary>
    /// Snapshots the browsable facet: walks every registered instance and keeps those that
    /// expose <see cref="ICanBrowse"/>.
    /// </summary>
    public static IReadOnlyList<(string Id, ICanBrowse Instance)> SnapshotBrowsable(
        this PluginInstanceRegistry<SourceInstance> registry) =>
        registry.Snapshot()
            .Where(si => si.Instance is ICanBrowse)
            .Select(si => (si.Id, (ICanBrowse)si.Instance))
            .ToList();
}
