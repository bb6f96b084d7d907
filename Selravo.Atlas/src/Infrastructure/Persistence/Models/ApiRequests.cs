namespace Selravo.Atlas.Infrastructure.Persistence.Models;

// ---------------------------------------------------------------------------
// Node API request models
// ---------------------------------------------------------------------------

/// <summary>
/// Request body for <c>POST /nodes</c> — creates a new leaf Node with an optional component.
/// </summary>
/// <param name="Name">Local name of the new Node, e.g. "BoilerOne".</param>
/// <param name="Label">Human-readable display label, e.g. "Boiler One".</param>
/// <param name="Comment">Optional description of the Node's role in the hierarchy.</param>
/// <param name="ParentType">Full IRI of the parent hierarchy element, e.g. "bd:BoilerRoom".</param>
public record AddNodeRequest(
    string Name,
    string Label,
    string Comment,
    string ParentType);

/// <summary>
/// Request body for <c>PUT /nodes/{id}</c> — full replacement of a Node’s triple set.
/// </summary>
/// <param name="Label">Human-readable display label.</param>
/// <param name="Comment">Node description.</param>
/// <param name="ParentType">Full IRI of the parent hierarchy element.</param>
/// <param name="Properties">Optional: full IRIs of telemetry properties to include, replacing any existing set.</param>
/// <param name="IsAbstract">
/// When <see langword="true"/> the node is a reusable template (<c>bd:Model</c>);
/// when <see langword="false"/> it is an instantiable asset (<c>core:Asset</c>).
/// When omitted the existing value is preserved.
/// </param>
/// <param name="PropertyPins">
/// Optional: per-property Binding/Value pin assignments keyed by property IRI (local name),
/// then by function short name, with the bound value as the dictionary value.
/// e.g. <c>{ "SetpointTempFahrenheit": { "Value1": "72" } }</c>
/// When supplied, all existing pins are replaced with the supplied set.
/// </param>
/// <param name="PropertyEnumPins">
/// Optional: per-property enum pin selections keyed by property IRI (local name),
/// then by enum function short name, with the selected value as the dictionary value.
/// e.g. <c>{ "Mode": { "StringEnum": "Auto" } }</c>
/// When supplied, all existing enum pins are replaced with the supplied set.
/// </param>
public record UpdateNodeApiRequest(
    string Label,
    string Comment,
    string ParentType,
    IReadOnlyList<string>? Properties = null,
    bool? IsAbstract = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? PropertyPins = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? PropertyEnumPins = null);


/// <summary>
/// Request body for <c>POST /entity-types</c> — creates a new node type definition.
/// <para>
/// Use <see cref="Properties"/> to specify which telemetry properties this type should
/// have by default — the service copies their binding and unit attributes into the new
/// type, so every instantiation inherits a working data pipeline automatically.
/// Leave <see cref="Properties"/> empty to create a propertyless template.
/// </para>
/// </summary>
/// <param name="Name">Local name for the new type, e.g. "Pump".</param>
/// <param name="Label">Human-readable display label.</param>
/// <param name="Comment">Optional description of the type's purpose.</param>
/// <param name="ParentType">Full IRI of the parent type, e.g. "bd:Mechanical".</param>
/// <param name="Properties">Optional: full IRIs of telemetry properties to copy onto the new type.</param>
/// <param name="IsAbstract">Whether the new type is abstract and cannot itself be directly instantiated.</param>
/// <param name="PropertyPins">
/// Optional: per-property Binding/Value pin assignments keyed by property IRI (local name),
/// then by function short name, with the bound value as the dictionary value.
/// e.g. <c>{ "SetpointTempFahrenheit": { "Value1": "72" } }</c>
/// Applies to every property listed in <see cref="Properties"/>.
/// </param>
/// <param name="PropertyEnumPins">
/// Optional: per-property enum pin selections keyed by property IRI (local name),
/// then by enum function short name, with the selected value as the dictionary value.
/// e.g. <c>{ "Mode": { "StringEnum": "Auto" } }</c>
/// Applies to every property listed in <see cref="Properties"/>.
/// </param>
public record AddEntityTypeRequest(
    string Name,
    string Label,
    string Comment,
    string ParentType,
    IReadOnlyList<string>? Properties = null,
    bool IsAbstract = false,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? PropertyPins = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? PropertyEnumPins = null);

/// <summary>
/// One property's configuration entry: Type is required, and BindingPath, Value, FunctionUri and
/// Arguments default to null when omitted from the JSON body.
/// </summary>
public record PropertyConfigEntry(
    string Type,
    string? BindingPath = null,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(ObjectPrimitiveJsonConverter))]
    object? Value = null,
    string? FunctionUri = null,
    List<PropertyConfigArgumentEntry>? Arguments = null);
