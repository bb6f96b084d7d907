using System;

namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Constraint on calc endpoints referenced by a calc library.
/// Defines what types of instances can serve as endpoints.
/// </summary>
/// <remarks>
/// Unlike <see cref="ParameterDefinition"/> (which also appears in functions), EndpointConstraint
/// is specific to calc libraries. It uses ontology type URIs for type-based constraints
/// (e.g., "queryable:QueryableThing" matches Sensors, Tags, NQs).
/// </remarks>
public abstract record EndpointConstraint
{
    /// <summary>
    /// Human-readable description of what endpoints are accepted.
    /// </summary>
    public abstract string Description { get; }

    /// <summary>
    /// Checks if an instance's rdf:type satisfies this constraint.
    /// </summary>
    /// <param name="endpointInstanceTypeUri">The rdf:type URI of the endpoint instance.</param>
    /// <param name="isSubClassOf">Function to check subclass relationships using ontology inference.
    /// Signature: (childTypeUri, parentTypeUri) => bool.</param>
    public abstract bool IsSatisfiedBy(string endpointInstanceTypeUri, Func<string, string, bool> isSubClassOf);
}
