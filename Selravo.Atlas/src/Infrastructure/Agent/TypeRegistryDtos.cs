using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Wire DTOs for the <c>registry.get_typedb_*_type</c>,
/// <c>registry.update_typedb_*_type</c> and
/// <c>registry.delete_typedb_*_type</c> agent actions. Mirror the schemas
/// SimpleX returns from its registry/schemaTransactions endpoints.
///
/// Atlas only projects what <c>NodeDisplayResolver</c> consumes (comment +
/// label) plus the <c>Properties</c> entity attribute the <c>localities</c>
/// op reads. Value-type definitions (<c>Range</c>, <c>Aliases</c>) live in
/// their own typeName namespace and are not addressed here.
/// </summary>
public record EntityTypeEntry(
    string Name,
    // Taxonomy-resolution projections (ADR-departments-taxonomy v1.6).
    string? Label = null,
    string? ParentName = null,
    string? Comment = null,
    [property: JsonConverter(typeof(StringOrStringArrayJsonConverter))]
    IReadOnlyList<string>? Properties = null,
    bool IsAbstract = false,
    // Outbound-only. get responses predate per-property metadata, so this
    // is never populated on a read; set-replace semantics: the supplied
    // object wholly replaces the type's stored pins (absent ⇒ untouched).
    JsonObject? PropertyPins = null);

/// <summary>
/// Per-property pins serialize as a SimpleX <c>Dictionary&lt;String, PropertyPinning&gt;</c>
/// (JSON object keyed by property name), while AQG/KGQ/fastapi accept a plain
/// nested object of <c>path → xsd type</c>. The agent hands pins through as an
/// opaque <see cref="JsonObject"/>; the atlas-ui trust edge is what converts in
/// both directions, because it decides when AQG (≥0.3.0) can consume the
/// object directly. This is reduced dictionary-model reading (al-ce7) in its
/// smallest form — one function, two shapes, no class graph, and deliberately
/// no typeName → AttributeValueType resolution: the object keys are property
/// names, while the pinning target is the property's type (path translation is
/// not implementable until typeName is carried end to end).
/// </summary>
internal static class PropertyPinsWire
{
    /// <summary>
    /// Converts SimpleX's <c>Dictionary&lt;String, PropertyPinning&gt;</c> wire
    /// shape to the nested <c>path → {path: xsdType}</c> shape AQG ≥0.3.0
    /// consumes; <c>null</c> in, <c>null</c> out. Returns an
    /// <see cref="IReadOnlyDictionary{TKey,TValue}"/> (logically immutable)
    /// rather than a concrete class so the interface partitioning the consumer
    /// project enforces — no NuGet mutators in product code (al-gtv) — holds.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? Read(
        JsonObject? pins)
    {
        // Null means the caller sent no pins, which must stay distinct from an empty object:
        // absent leaves stored pins untouched, while an empty object replaces them with nothing.
        if (pins is null)
        {
            return null;
        }
        // Ordinal comparison keeps property names case-sensitive and culture-independent, so
        // "Active" and "active" remain separate keys exactly as they appeared in the JSON object.
        var converted =
            new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        foreach (var (property, node) in pins)
        {
            // A JSON null value, a string or an array under a property name fails the whole
            // conversion; nothing is partially converted, because the exception leaves the method
            // before any result is returned.
            if (node is not JsonObject leafPins)
            {
                // The message quotes the offending property name and shows the expected shape, so
                // a caller can correct the input without reading this code.
                throw new ArgumentException(
                    $"{"propertyPins"}['{property}'] must be an object of leaf path to xsd type, " +
                    $"e.g. {{\"Value\": \"xsd:boolean\"}}.");
            }
            // Leaf paths also use ordinal comparison, matching the outer map, so path lookups are
            // exact-match.
            var paths = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (path, typeNode) in leafPins)
            {
                // The null-conditional makes a JSON null leaf compare as not String, so null,
                // numbers, booleans, arrays and objects are all rejected here. The length test
                // then rejects an empty string, while any non-empty text, including whitespace,
                // passes through unchecked as the xsd type.
                if (typeNode?.GetValueKind() != JsonValueKind.String
                    || typeNode.GetValue<string>() is not { Length: > 0 } xsdType)
                {
                    throw new ArgumentException(
                        $"propertyPins['{property}']['{path}'] must be an xsd type name " +
                        "such as \"xsd:boolean\".");
                }
                // Indexer assignment rather than Add, so a repeated path would overwrite instead
                // of throwing; the source object's keys are unique anyway.
                paths[path] = xsdType;
            }
            // Each property maps to its own inner dictionary, returned through the read-only
            // interface. For example, {"flag": {"Value": "xsd:boolean"}} becomes flag → {Value →
            // xsd:boolean}.
            converted[property] = paths;
        }
        // An empty input object yields an empty dictionary, never null, so callers can still tell
        // "clear all pins" apart from "no pins supplied".
        return converted;
    }
}

/// <summary>
/// get_*_type response: a <c>result</c> object carrying <c>name</c>, plus
/// <c>label</c> / <c>comment</c> (the ReadableAttribute projection SimpleX
/// actually returns — the old flattened <c>displayLabel</c> /
/// <c>displayDescription</c> fiction was dropped when the entity projection
/// got its own family in ADR-departments-taxonomy v1.4) and <c>value</c>s
/// for an enum type.
///
/// IMPORTANT: an enum type DEFINITION (e.g. <c>Process.ProcessType</c>)
/// carries its members as <c>value: ["Selravo.EnumType.Process.Activity", …]</c>
/// — qualified by the enum *value* typeName. This is distinct from an
/// entity type's `allowedValues` (e.g. <c>Process.Activity.allowedValues</c>),
/// which lists unqualified leaf keys. Two different fields, two different
/// shapes; conflating them causes the "type X is not a value type of any
/// enumeration" at definitions.json time — see the decision file's
/// "Findings (2026-05-19, second probing pass)" for the live disambiguation.
/// </summary>
public record EnumTypeEntry(
    string Name,
    // SimpleX AttributeValueType: String | Boolean | Integer | Float |
    // Date | DateTime | Duration | Time | Enumeration. Carried so AQG can emit
    // the type-correct literal inside a PIN clause; Enumeration is the kind
    // the PIN ValueType-agreement, Sum-unsupported and dim-enum rules key off.
    string KeyType,
    // Members in declaration order (SimpleX stores them in
    // TreeMap<String, AttributeValue>; the registry re-serializes sorted).
    // get takes fully-qualified value keys and resolves each through the
    // enum's own submodule graph — declared members AND @Inherit-inherited
    // ones alike — so AQG well-roundedness can tell an inherited member from
    // an undeclared one. Entries with no value node (inherit placeholders)
    // are omitted.
    IReadOnlyList<EnumMemberEntry> Members,
    // Taxonomy-resolution projections (ADR-departments-taxonomy v1.6).
    string? Label = null,
    string? Comment = null);

/// <summary>
/// update_*_type request body. SimpleX's EntityTypeDefinition wire shape
/// lowercases every field (`name`, `keyType`, `value`, ...) regardless of
/// the Scala case-class shape — confirmed against the running SimpleX 0.0.2
/// QD-1077 container. keyType is `Enumeration` for an enum type.
/// </summary>
public record EnumTypeUpdateEntry(
    string Name,
    string KeyType,
    IReadOnlyList<EnumMemberEntry> Members,
    // Taxonomy-resolution projections (ADR-departments-taxonomy v1.6).
    string? Label = null,
    string? Comment = null);

/// <summary>
/// update_*_type request body. SimpleX's EntityTypeDefinition wire shape
/// lowercases every field (`name`, `parentName`, `comment`, `properties`,
/// `isAbstract`, `propertyPins`) regardless of the Scala case-class shape —
/// confirmed by reading `EntityTypeDefinition` /
/// `EntityTypeServlet.scala` in SimpleX.
/// Every field except <c>name</c> is optional — SimpleX
/// `EntityTypeDefinition.updateEntityType` is a field-by-field merge against
/// the stored definition (absent ⇒ retain, present ⇒ replace whole value),
/// so Atlas passes only the fields its caller actually asserted. This is
/// what makes a name-only create/update safe against a type that already
/// exists — no read-then-overlay by the caller. Header says POST; the
/// <c>submodule</c> request param selects the target submodule.
/// </summary>
public record EntityTypeUpdateEntry(
    string Name,
    // Taxonomy-resolution projections (ADR-departments-taxonomy v1.10):
    // label is the plain-literal kind-lexicon form, comment the
    // rdf:type-IRI form resource lexicon. All optional and emitted only
    // when present, so retained fields are never clobbered.
    string? Label = null,
    string? Comment = null,
    string? ParentName = null,
    [property: JsonConverter(typeof(StringOrStringArrayJsonConverter))]
    IReadOnlyList<string>? Properties = null,
    bool? IsAbstract = null,
    JsonObject? PropertyPins = null);

/// <summary>
/// A single member of an enum type: its key, its name and an optional label.
/// </summary>
public record EnumMemberEntry(
    string Key,
    string Name,
    // Per-member resource lexicon: entity classes projected under the
    // enum. Optional; SimpleX's per-value merge retains the stored label.
    string? Label = null);
