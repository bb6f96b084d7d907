/*
 * Turns collector registry data into DTOs. Plugin snapshots are grouped into collectors, single
 * plugins are converted, and plugin statuses become status updates. Every path reduces the status
 * kind to a string token through ToStatusToken.
 */
using Selravo.Historian.Application.Collectors;
using Selravo.Historian.Collectors;

namespace Selravo.Historian.App;

public sealed record CollectorDto(string CollectorId, string CollectorName, IReadOnlyList<PluginDto> Plugins);

public static class CollectorCatalogMapper
{
    /// <summary>Groups plugin snapshots by collector - one collector may run several plugins.</summary>
    public static List<CollectorDto> Map(IEnumerable<PluginSnapshot> plugins)
    {
        // Grouping and sorting ignore case, so "CollA" and "colla" merge into one collector whose
        // key is the spelling seen first. Collectors come out ordered by id, and plugins within
        // each collector by plugin id.
        return
        [
            ..plugins
                .GroupBy(p => p.CollectorId, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var members = g.OrderBy(p => p.PluginId, StringComparer.OrdinalIgnoreCase).ToList();
                    // Takes the first non-blank name in plugin-id order. The name is null when
                    // every plugin's name is blank.
                    var name = members.Select(p => p.CollectorName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
                    return new CollectorDto(g.Key, name, [.. members.Select(ToPlugin)]);
                })
        ];
    }

    public static PluginDto ToPlugin(PluginSnapshot p) =>
        new(p.PluginId, p.PluginType, p.Dataset, ToStatusToken(p.Kind), p.TagCount, p.LastHeartbeatUtc);

    public static CollectorStatusUpdate ToUpdate(PluginStatus p, bool removed = false) =>
        new(
            p.CollectorId,
            p.CollectorName,
            p.PluginId,
            p.PluginType,
            p.Dataset,
            ToStatusToken(p.Kind),
            p.LastHeartbeatUtc,
            removed);

    /// <summary>
    /// Disconnected is shown as "warning". Every kind other than Running, Disconnected and Failure
    /// maps to "stopped".
    /// </summary>
    public static string ToStatusToken(CollectorStatusKind kind) => kind switch
    {
        CollectorStatusKind.Running => "running",
        CollectorStatusKind.Disconnected => "warning",
        CollectorStatusKind.Failure => "error",
        _ => "stopped",
    };
}
