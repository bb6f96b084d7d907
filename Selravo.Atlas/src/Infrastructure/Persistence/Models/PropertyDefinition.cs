namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// A property read from or written to the ontology.
/// </summary>
/// <param name="Uri">The property's URI.</param>
/// <param name="Label">Human-readable label.</param>
/// <param name="Comment">Descriptive comment.</param>
/// <param name="AttachedTypes">The types the property is attached to.</param>
/// <param name="Range">The single range (datatype, class or compound type), if any.</param>
/// <param name="IsObjectProperty">Whether the property is an owl:ObjectProperty.</param>
/// <param name="DefaultConfig">The property's default value strategy.</param>
/// <param name="CompoundRange">The compound range specification, if any.</param>
/// <param name="SubPropertyOf">The parent property (rdfs:subPropertyOf), if any.</param>
/// <param name="UnionMembers">The range union as read from the ontology.</param>
/// <param name="RangeUnion">The range union to write.</param>
/// <param name="SourceLibrary">The library that owns the property.</param>
/// <param name="EnumType">The enum type bound to the property, if any.</param>
public record PropertyDefinition(
    string Uri,
    string? Label,
    string? Comment,
    IReadOnlyList<string> AttachedTypes,
    string? Range,
    bool IsObjectProperty,
    PropertyConfiguration? DefaultConfig = null,
    CompoundRangeSpec? CompoundRange = null,
    string? SubPropertyOf = null,
    IReadOnlyList<string>? UnionMembers = null,
    IReadOnlyList<string>? RangeUnion = null,
    string? SourceLibrary = null,
    string? EnumType = null)
{
    /// <summary>
    /// Leaves still open for binding under a compound range or a range union; null when none.
    /// </summary>
    public IReadOnlyList<OpenLeaf>? OpenLeaves { get; init; }
}
