using Selravo.Atlas.Infrastructure.Persistence.Patterns;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// One entry of a <c>UpdateInstanceMapDefinitions</c> call: the addressed definition's
/// server-minted Definition ID plus the fields to replace on it.
/// </summary>
/// <param name="Id">The Definition ID of the definition to update. Required — the sole stable
/// key; updating the Instance ID is expressed as this entry's new value for that field.</param>
public record InstanceMapUpdateEntry(
    string Id,
    string? Name = null,
    string? Type = null,
    string? InstanceId = null,
    string? Description = null,
    Dictionary<string, SourceDefinition>? Sources = null,
    List<MapEntry>? Map = null,
    Dictionary<string, List<PropertyStrategyEntry>>? Properties = null,
    string? Label = null,
    List<string>? Clear = null,
    string? Source = null,
    string? Target = null);
