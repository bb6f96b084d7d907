using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// One entry in the instance-map index: the file it came from and the parsed
/// definition's identity, sources, map entries and property strategies.
/// </summary>
public record InstanceMapEntry(
    string FileName,
    string Id,
    string Name,
    string Type,
    string InstanceId,
    string? Description = null,
    string? Label = null,
    Dictionary<string, SourceDefinition>? Sources = null,
    List<MapEntry>? Map = null,
    Dictionary<string, List<PropertyStrategyEntry>>? Properties = null,
    string? Source = null,
    string? Target = null);
