namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Single-class concrete endpoint constraint. Matches when the property's endpoint instance's
/// rdf:type is exactly the named class OR a subclass per the ontology's subClassOf closure (OWL class
/// hierarchy reasoning).
/// </summary>
/// <param name="ClassUri">The concrete class URI; matches instances where rdf:type is this class or any subclass per the ontology's subClassOf closure.</param>
public sealed record EntityClassEndpoint(string ClassUri) : EndpointConstraint
{
    /// <summary>
    /// Human-readable description of this endpoint constraint — the class URI.
    /// </summary>
    public override string Description => ClassUri;

    /// <inheritdoc />
    public override bool IsSatisfiedBy(
        string? endpointInstanceTypeUri,
        Func<string, string, bool> isSubClassOf)
    {
        // Passing a null predicate throws, even when the type URI is empty and could never match.
        ArgumentNullException.ThrowIfNull(isSubClassOf);

        // A null or empty type never matches. The predicate is called as (instance type,
        // constraint class). It must return true when both are equal, or an exact-class match
        // fails.
        return !string.IsNullOrEmpty(endpointInstanceTypeUri)
               && isSubClassOf(endpointInstanceTypeUri, ClassUri);
    }

    /// <summary>
    /// Wire projection helper that derives an EndpointConstraint value from a single class URI.
    /// Returns null when the class URI is null or empty.
    /// </summary>
internal static EndpointConstraint? FromEntityClassUri(
        string? classUri)
    {
        return string.IsNullOrEmpty(classUri)
            ? null
            : new EntityClassEndpoint(classUri);
    }
}

/// <summary>
/// Pure-or union of single-class endpoint constraints.
///
/// Matches when the property's endpoint instance's rdf:type is in (or subclass of any member of)
/// the union set, using the ontology's subClassOf closure.
/// </summary>
/// <remarks>
/// Members are equal-status OR alternatives — no primary class. Equality is an ordinal,
/// order-sensitive comparison of the class URIs rather than reference equality on the list.
/// </remarks>
/// <param name="ClassUris">Non-empty collection of class URIs in the union. Order preserved as provided by the source library.</param>
public sealed record UnionEndpointConstraint(IReadOnlyList<string> ClassUris) : EndpointConstraint
{
    /// <summary>
    /// Human-readable description — class URIs joined with " or ".
    /// </summary>
    public override string Description => string.Join(" or ", ClassUris);

    /// <inheritdoc />
    public override bool IsSatisfiedBy(
        string? endpointInstanceTypeUri,
        Func<string, string, bool> isSubClassOf)
    {
        ArgumentNullException.ThrowIfNull(isSubClassOf);

        if (string.IsNullOrEmpty(endpointInstanceTypeUri))
            return false;

        // Stops at the first member that matches. An empty list matches nothing.
        foreach (var classUri in ClassUris)
        {
            if (isSubClassOf(endpointInstanceTypeUri, classUri))
                return true;
        }

        return false;
    }

    /// <inheritdoc />
    public bool Equals(UnionEndpointConstraint? other)
        => other is not null
           && ClassUris.SequenceEqual(other.ClassUris, StringComparer.Ordinal);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Hashes each URI in order with ordinal comparison so the hash agrees with Equals. For
        // example, [A, B] and [B, A] are unequal and usually hash differently.
        var hash = new HashCode();

        foreach (var classUri in ClassUris)
            hash.Add(classUri, StringComparer.Ordinal);

        return hash.ToHashCode();
    }

    /// <summary>
    /// Wire projection helper for a list of class URIs. Returns
    /// EntityClassEndpoint when the union has one concept;
    /// UnionEndpointConstraint when it has two or more; null when empty.
    /// </summary>
    internal static EndpointConstraint? FromEntityClassUris(
        IReadOnlyList<string>? classUris)
    {
        if (classUris is null || classUris.Count == 0)
            return null;

        // A single entry goes through the single-class helper, so a lone null or empty URI yields
        // null rather than a one-member union.
        if (classUris.Count == 1)
            return EntityClassEndpoint.FromEntityClassUri(classUris[0]);

        // Keeps the caller's list instance as it is, so later changes to that list show up in this
        // constraint.
        return new UnionEndpointConstraint(classUris);
    }
}
