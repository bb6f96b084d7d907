using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

// Persisted map definition. InstanceId is the discriminator naming the
// kind of map; the remaining members carry the optional label and
// description, named source bindings, map entries, per-entity-type
// property strategies and the source / target identifiers.
public record InstanceMapDefinition(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("instanceId")] string InstanceId,
    [property: JsonPropertyName("label")] string Label = null,
    [property: JsonPropertyName("description")] string Description = null,
    [property: JsonPropertyName("sources")] Dictionary<string, SourceDefinition> Sources = null,
    [property: JsonPropertyName("map")] List<MapEntry> Map = null,
    [property: JsonPropertyName("properties")] Dictionary<string, List<PropertyStrategyEntry>> Properties = null,
    [property: JsonPropertyName("source")] string Source = null,
    [property: JsonPropertyName("target")] string Target = null);

// Named source binding: a binding path plus optional named regex
// transforms.
public record SourceDefinition(
    [property: JsonPropertyName("bindingPath")] string BindingPath,
    [property: JsonPropertyName("transforms")]
    Dictionary<string, TransformDefinition> Transforms = null);

/// <summary>
/// Only the pattern is stored; this record carries no replacement text, options or timeout for the
/// transform.
/// </summary>
public record TransformDefinition(
    [property: JsonPropertyName("regex")] string Regex);
