namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Write contract for updating an existing property definition.
///
/// Partial-update semantics: every field is nullable. Null = "leave unchanged"
/// (not "set to null"). To explicitly clear a list-style field, pass an empty array
/// (Array.Empty&lt;string&gt;()), not null. ClearDefaultConfig is the single exception
/// — it explicitly removes any existing default config without affecting other fields.
///
/// This coexists with AddPropertyRequest — one is the "create" contract with required
/// Uri/Label/Range; this one is the "update" contract where everything's optional.
/// </summary>
/// <param name="Label">New label. Optional.</param>
/// <param name="Comment">New comment. Optional.</param>
/// <param name="Domains">Optional; list of class CURIEs.</param>
/// <param name="Range">Optional; vocabulary range (xsd:string, xsd:double, etc.).</param>
/// <param name="IsObjectProperty">Optional; null = unchanged.</param>
/// <param name="CompoundRange">Optional spec that resolves to an owl:Class range.</param>
/// <param name="SubPropertyOf">Optional rdfs:subPropertyOf parent CURIE.</param>
/// <param name="RangeUnion">Optional owl:unionOf branch list.</param>
/// <param name="EnumType">Optional owl:oneOf closed value list (MCP: enumerationType).</param>
/// <param name="DefaultConfig">Optional default configuration.</param>
/// <param name="ClearDefaultConfig">Explicitly deletes existing default config.</param>
/// <example>
/// <code>
/// // Rename + retype a property
/// await service.UpdatePropertyAsync(
///     "ex:pred/sequentialTempProp",
///     new UpdatePropertyRequest(
///         Label: "Sequential temp prop",
///         Comment: "Adjacent phase op sample",
///         Domains: new[] { "schema:Thing" },
///         Range: "xsd:string",
///         IsObjectProperty: false),
///     cancellationToken);
///
/// // Clear comment + domains to empty (use empty arrays, not null, to clear)
/// await service.UpdatePropertyAsync(
///     "ex:pred/barProp",
///     new UpdatePropertyRequest(
///         Label: null,            // unchanged
///         Comment: "",            // explicit clear
///         Domains: Array.Empty&lt;string&gt;(),  // explicit clear
///         Range: null,
///         IsObjectProperty: null),
///     cancellationToken);
///
/// // Clear default config
/// await service.UpdatePropertyAsync(
///     "ex:pred/rollupProp",
///     new UpdatePropertyRequest(
///         Label: null, Comment: null, Domains: null, Range: null, IsObjectProperty: null,
///         ClearDefaultConfig: true),
///     cancellationToken);
/// </code>
/// </example>
public record UpdatePropertyRequest(
    string? Label,
    string? Comment,
    IReadOnlyList<string>? Domains,
    string? Range,
    bool? IsObjectProperty,
    CompoundRangeSpec? CompoundRange = null,
    string? SubPropertyOf = null,
    IReadOnlyList<string>? RangeUnion = null,
    string? EnumType = null,
    PropertyConfiguration? DefaultConfig = null,
    bool ClearDefaultConfig = false
);
