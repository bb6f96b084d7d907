namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// A node type (entity, data type or enum) read from or written to the ontology.
/// </summary>
/// <param name="Uri">The type's URI.</param>
/// <param name="Label">Human-readable label.</param>
/// <param name="Comment">Descriptive comment.</param>
/// <param name="ParentType">The asserted parent type (rdfs:subClassOf); null for a root type.</param>
/// <param name="Properties">The properties attached to the type.</param>
/// <param name="SourceLibrary">The library that owns the type; null for the domain's own types.</param>
/// <param name="Kind">Entity, data type or enum.</param>
/// <param name="TimeAxisProperty">For a data type: the compound field that is its time axis.</param>
/// <param name="IsAbstract">Whether the type cannot be instantiated directly.</param>
/// <param name="PropertyPins">Property pins declared on the type.</param>
public record NodeDefinition(
    string Uri,
    string? Label,
    string? Comment,
    string? ParentType,
    IReadOnlyList<PropertyDefinition> Properties,
    string? SourceLibrary = null,
    NodeKind Kind = NodeKind.Entity,
    string? TimeAxisProperty = null,
    bool IsAbstract = false,
    IReadOnlyList<PropertyPin>? PropertyPins = null)
{
    /// <summary>Property pins declared on the type; empty when none.</summary>
    public IReadOnlyList<PropertyPin> PropertyPins { get; init; } = PropertyPins ?? [];
}
