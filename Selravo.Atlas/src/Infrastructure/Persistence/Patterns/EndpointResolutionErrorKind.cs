namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

/// <summary>
/// Separates a reference that finds no instance from one that finds an instance of the wrong type.
/// </summary>
public enum EndpointResolutionErrorKind
{
    /// <summary>Subject URI parsed but no instance was matched (typo, deleted, or wrong binding).</summary>
    Dangling,

    /// <summary>Subject URI parsed and resolved, but its <c>rdf:type</c> does not satisfy the relation's expected root.</summary>
    TypeMismatch
}
