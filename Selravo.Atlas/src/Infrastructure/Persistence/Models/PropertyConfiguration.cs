using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Connects a <see cref="Dimension"/> (in <see cref="BucketConfiguration.Dimensions"/>)
/// to a concrete <see cref="Property"/> on a specific row type, and selects how that
/// property is populated at
/// ingest. See <c>AnnexMappingWiring.md</c> §1.4.
/// </summary>
[JsonConverter(typeof(PropertyConfigurationJsonConverter))]
public record PropertyConfiguration(
    string ConfiguresProperty,
    PropertyStrategy Strategy);

/// <summary>
/// Polymorphic strategy discriminator. Only <see cref="BoundStrategy"/> is implemented
/// at first light; the others are part of the discriminated union so the
/// high-level shape stays stable. See
/// <c>AnnexMappingWiring.md</c> §3.7 for grid status.
/// </summary>
public abstract record PropertyStrategy;

/// <summary>
/// At-import strategy: read from the source element using <paramref name="BindingPath"/>
/// per <c>AnnexMappingWiring.md</c> §4.4.
/// </summary>
public record BoundStrategy(string BindingPath) : PropertyStrategy;

/// <summary>At-query strategy: deferred (§4.3).</summary>
public record NullStrategy : PropertyStrategy;

/// <summary>
/// At-query strategy: function-on-demand.
/// See §12.6.
/// </summary>
public record CalculatedStrategy(
    string FunctionUri,
    IReadOnlyList<FunctionArgument> Arguments) : PropertyStrategy;

/// <summary>At-import strategy: literal value evaluated at mapping time (§4.2).</summary>
public record StaticStrategy(object Value) : PropertyStrategy;

/// <summary>
/// In-memory catalogue entry for a Selravo CompoundPropertyType.
/// </summary>
/// <param name="Uri">
/// Lib UHU of the compound type (e.g.
/// <c>http://def.gdeltproject.org/gdelt-velocity-2#gkg-v2.1-misc-pipe</c>).
/// </param>
/// <param name="Fields">
/// Ordered list of fields per the source <c>&lt;xsd:element&gt;</c> sequence.
/// The time-axis field is carried without a positional index — its position
/// is implicit because the row's V₂ anchor is the time coordinate.
/// </param>
/// <param name="SourceLibrary">
/// Optional: the URI of the lib element the CPT was loaded from. Used by
/// <see cref="Services.Atlas.ApplicationBuilder"/>'s schema-access provider
/// to auto-default <c>WireDocumentUri</c> on projected DataProperties without
/// asking the user. Null when a CPT is loaded from a code-literal constructor
/// flow (built-ins, hand-authored tests).
/// </param>
public sealed record CompoundPropertyType(
    string Uri,
    IReadOnlyList<CompoundField> Fields,
    string? SourceLibrary = null);

/// <summary>
/// A single field of a <see cref="CompoundPropertyType"/>.
/// </summary>
/// <param name="Name">Local name (e.g. <c>lang</c>, <c>v2-count</c>, <c>temporal</c>).</param>
/// <param name="TypeUri">
/// URI of the field's declared data type — defined in lib mapping or
/// built into Selravo (e.g. <c>xsd:string</c>, <c>xsd:double</c>).
/// </param>
/// <param name="IsTimeAxis">True iff this field IS the compound's time axis.</param>
/// <param name="PropertyUri">
/// URI of the Selravo Property this field maps to in a projected
/// DataProperty carrying this CPT. Defined in lib mapping per the compound
/// type's documentation. Defaults to the empty string for backward
/// compatibility, but the lib should always carry a real value.
/// </param>
public sealed record CompoundField(
    string Name,
    string TypeUri,
    bool IsTimeAxis = false,
    string PropertyUri = "");

/// <summary>
/// Catalogue entry describing a curated Selravo <c>ObjectType</c>
/// declared in a spec file (e.g. <c>ontology/16639-1-c-1-weather.ttl</c>).
/// Sibling to <see cref="CompoundPropertyType"/> (which describes compound
/// datatypes). Only ObjectType is in scope for v1; Property / ValueType /
/// DataType declarations are ignored.
/// </summary>
/// <param name="Uri">Full IRI of the type (e.g. the <c>16639-1-c-1#weather</c> type).</param>
/// <param name="Label">
/// Human-readable label from <c>typ:sysMultiuse/rdfs:label</c>, or the
/// local-name of <see cref="Uri"/> when no label is declared.
/// </param>
/// <param name="Comment">
/// Free-form description from <c>rdfs:comment</c>. Empty when not declared.
/// </param>
/// <param name="Fields">
/// Ordered list of bindable fields. The time axis (per
/// <c>typ:sysMultiuse/typ:isTimeAxis true^^xsd:boolean</c>) appears first
/// with <see cref="DataTypeField.Position"/> = 0 and
/// <see cref="DataTypeField.IsTimeAxis"/> = true; subsequent fields carry
/// positional indices 1..N. Mirrors <see cref="CompoundField"/>'s shape so
/// callers can reuse the same projection-positioning logic. SUPER_RECORD
/// primitive-property members are NOT resolved here.
/// </param>
public sealed record DataTypeDefinition(
    string Uri,
    string Label,
    string Comment,
    IReadOnlyList<DataTypeField> Fields);
