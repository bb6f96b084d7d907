using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.Ontology;

/// <summary>
/// The number of ontology types an artifact's current content defines:
/// entity types, relationship types and property types.
/// </summary>
public sealed record OntologyTypeCounts(int EntityTypes, int RelationshipTypes, int PropertyTypes)
{
    /// <summary>An artifact that defines no ontology content.</summary>
    public static readonly OntologyTypeCounts Empty = new(0, 0, 0);

    /// <summary>The sum of the three kinds.</summary>
    public int Total => EntityTypes + RelationshipTypes + PropertyTypes;

    /// <summary>
    /// Adds each kind separately, so counts from several sources combine into one total.
    /// </summary>
    public static OntologyTypeCounts operator +(OntologyTypeCounts a, OntologyTypeCounts b)
        => new(a.EntityTypes + b.EntityTypes,
            a.RelationshipTypes + b.RelationshipTypes,
            a.PropertyTypes + b.PropertyTypes);
}

/// <summary>
/// Counts an artifact's <i>authored</i> ontology types from its definitions.
/// Backing predicates in the vocabulary namespace and a function's own
/// parameter and result predicates are compiler wiring, not authored types,
/// and are left out.
/// </summary>
public static class AuthoredOntologyCounts
{
    /// <summary>
    /// Counts the authored types of one ontology source.
    /// </summary>
    public static OntologyTypeCounts Count(
        IEnumerable<NodeDefinition> nodes,
        IEnumerable<RelationshipDefinition> relationships,
        IEnumerable<PropertyDefinition> properties,
        IEnumerable<FunctionDefinition> functions)
    {
        // Collected first so a property that merely tags a function parameter or result is not
        // counted as an authored attribute.
        var functionPredicates = FunctionPredicateUris(functions);
        // Every relationship definition counts; only nodes and properties are filtered.
        return new OntologyTypeCounts(
            EntityTypes: nodes.Count(IsEntityType),
            RelationshipTypes: relationships.Count(),
            PropertyTypes: properties.Count(p => IsAuthoredProperty(p, functionPredicates)));
    }

    /// <summary>
    /// A node a graph can hold instances of: an <see cref="NodeKind.Entity"/> node. Data types
    /// and enum types are not entity types.
    /// </summary>
    public static bool IsEntityType(NodeDefinition node)
        => node.Kind == NodeKind.Entity;

    /// <summary>
    /// A property definition that is an authored attribute rather than
    /// compiler wiring: not a vocabulary backing predicate, and not one of a
    /// function's own parameter/result predicates.
    /// </summary>
    public static bool IsAuthoredProperty(PropertyDefinition property, IReadOnlySet<string> functionPredicateUris)
        => !property.Uri.StartsWith("urn:atlas:vocab:", StringComparison.Ordinal)
            && !functionPredicateUris.Contains(property.Uri);

    /// <summary>
    /// The predicate URIs a function's own parameters and result are tagged
    /// with.
    /// </summary>
    public static IReadOnlySet<string> FunctionPredicateUris(IEnumerable<FunctionDefinition> functions)
    {
        // Ordinal comparison, matching the ordinal prefix test on property URIs.
        var uris = new HashSet<string>(StringComparer.Ordinal);
        foreach (var definition in functions)
        {
            // A function with no parameters may carry a null list; it is treated as empty.
            foreach (var parameter in definition.Parameters ?? [])
                uris.Add(parameter.PredicateUri);
            // A function without an output contributes only its parameter predicates.
            if (definition.Output is not null)
                uris.Add(definition.Output.PredicateUri);
        }
        // Duplicate URIs shared by several functions collapse to one entry.
        return uris;
    }
}
