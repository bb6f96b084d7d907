namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Traversal projection returned alongside RelationshipDefinition responses.
/// Fields are derived from Property domain/range assertions against the
/// relationship URI. Not a property of the relationship model proper.
/// </summary>
/// <param name="PropertyUri">Relationship property URI this traversal was derived from.</param>
/// <param name="IsObjectProperty">True when the relationship property is an OWL object property.</param>
/// <param name="Domain">Compatibility domain class URI.</param>
/// <param name="Range">Compatibility range class URI.</param>
/// <param name="DomainUnion">Optional domain union member URIs supplied by the ontology.</param>
/// <param name="RangeUnion">Optional range union member URIs supplied by the ontology.</param>
public sealed record TraversalProjection(
    string PropertyUri,
    bool IsObjectProperty,
    string? Domain,
    string? Range,
    IReadOnlyList<string>? DomainUnion = null,
    IReadOnlyList<string>? RangeUnion = null);
