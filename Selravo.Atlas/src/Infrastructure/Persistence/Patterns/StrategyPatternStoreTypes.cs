namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

using System.Text.Json.Serialization;

/// <summary>
/// Represents an argument in a strategy definition.
/// </summary>
/// <param name="Type">Argument type (e.g., "parameter", "Value", "Object").</param>
/// <param name="Parameter">Parameter name extracted from AnyLogic URI fragment.</param>
/// <param name="Value">Argument value.</param>
/// <param name="PropertyUri">QUDT property URI for this argument.</param>
/// <param name="InstanceUri">QUDT instance URI for object references.</param>
/// <param name="Order">Argument order index.</param>
public record StrategyArgumentEntry(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("parameter")] string Parameter,
    [property: JsonPropertyName("value")] object? Value = null,
    [property: JsonPropertyName("propertyUri")] string? PropertyUri = null,
    [property: JsonPropertyName("instanceUri")] string? InstanceUri = null,
    [property: JsonPropertyName("order")] int Order = 0);

/// <summary>
/// Represents a property binding for a strategy.
/// </summary>
/// <param name="Type">Binding type (e.g., "variable", "set", "action", "colour", "image", "title", "structure", "Expression").</param>
/// <param name="ValidFrom">Validity start timestamp from QUDT denotes triple.</param>
/// <param name="BindingPath">Path where the binding is applied (e.g., ".F_init_people").</param>
/// <param name="Value">Bound value (when applicable).</param>
/// <param name="FunctionUri">URI of the QUDT function providing the binding.</param>
/// <param name="Arguments">Function arguments chosen for this binding.</param>
/// <param name="Members">Nested member bindings for structure bindings.</param>
/// <param name="InstanceUri">Instance URI for code lookup (e.g., codeAnyLogicFlowchart).</param>
/// <param name="PropertyUri">Property URI for this binding.</param>
public record PropertyStrategyEntry(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("validFrom")] string? ValidFrom = null,
    [property: JsonPropertyName("bindingPath")] string? BindingPath = null,
    [property: JsonPropertyName("value")] object? Value = null,
    [property: JsonPropertyName("functionUri")] string? FunctionUri = null,
    [property: JsonPropertyName("arguments")] List<StrategyArgumentEntry>? Arguments = null,
    [property: JsonPropertyName("members")] Dictionary<string, List<PropertyStrategyEntry>>? Members = null,
    [property: JsonPropertyName("instanceUri")] string? InstanceUri = null,
    [property: JsonPropertyName("propertyUri")] string? PropertyUri = null);

/// <summary>
/// Represents a KML map entry extracted from code.
/// </summary>
/// <param name="Name">Map name.</param>
/// <param name="Data">Raw KML/XML content or file path.</param>
/// <param name="Wrap">Whether to include as literal entry with proper ordering.</param>
public record MapEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("wrap")] bool Wrap = false);
