/*
 * Immutable records describing plugin status and collector status updates, the latter adding
 * collector identity and a Removed flag.
 */
namespace Selravo.Historian.App;

public sealed record PluginDto(
    string PluginId,
    string Type,
    string? Dataset,
    string Status,
    int? TagCount,
    DateTime LastHeartbeat);

public sealed record CollectorStatusUpdate(
    string CollectorId,
    string CollectorName,
    string PluginId,
    string Type,
    string? Dataset,
    string Status,
    DateTime LastHeartbeat,
    bool Removed);
