namespace Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

/// <summary>
/// Where in the walk a rule fires. Paired with the rule-fire scope so the
/// <see cref="ValidationContext"/> suppression helper can answer "has rule R
/// already fired at scope S' where S' is a prefix of S?" — the cascade dampening
/// pattern from RDF Spec §3.27.3.
/// </summary>
/// <remarks>
/// <para>
/// A <c>Scope</c> is an immutable path-prefix lattice. The four shapes from
/// RDF Spec §3.27.3: per-IM → per-property-set → per-row → per-value-leaf.
/// </para>
/// </remarks>
public sealed class Scope : IEquatable<Scope>
{
    public IReadOnlyList<string> Segments { get; }

    public Scope(IReadOnlyList<string> segments)
    {
        // A null segment list becomes empty, which is the same shape as Pass. So Segments is never
        // null and the loops below need no guard.
        Segments = segments ?? Array.Empty<string>();
    }

    /// <summary>
    /// The empty scope is a prefix of every scope. A rule fired at Pass therefore counts as fired
    /// everywhere for suppression.
    /// </summary>
    public static readonly Scope Pass = new(Array.Empty<string>());

    public static Scope ForFile(string filePath) => new(new[] { filePath });

    public Scope Append(string segment)
    {
        // Copies into a new array, so the receiver and any scope derived from it are unchanged.
        // For example, [a.json] appended with "3" gives [a.json, 3] and leaves [a.json] intact.
        var next = new string[Segments.Count + 1];
        for (var i = 0; i < Segments.Count; i++) next[i] = Segments[i];
        next[Segments.Count] = segment;
        return new Scope(next);
    }

    /// <summary>
    /// True when this scope is an ancestor (or equal to) <paramref name="other"/>.
    /// A rule firing at scope X is considered to have already fired "at" scope Y
    /// iff X.IsPrefixOf(Y) where Y is the call-site scope. A rule that already
    /// fired at the IM root will suppress any later attempt at the same IM but
    /// not at sibling IMs (those have different roots — different prefix
    /// chains).
    /// </summary>
    public bool IsPrefixOf(Scope other)
    {
        if (other is null) return false;
        // A longer scope can never be the ancestor of a shorter one. Equal lengths fall through
        // and count as a prefix when all segments match.
        if (Segments.Count > other.Segments.Count) return false;
        for (var i = 0; i < Segments.Count; i++)
            if (!string.Equals(Segments[i], other.Segments[i], StringComparison.Ordinal))
                return false;
        return true;
    }

    public bool Equals(Scope? other)
    {
        if (other is null) return false;
        if (Segments.Count != other.Segments.Count) return false;
        for (var i = 0; i < Segments.Count; i++)
            if (!string.Equals(Segments[i], other.Segments[i], StringComparison.Ordinal))
                return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is Scope s && Equals(s);

    public override int GetHashCode()
    {
        var hc = new HashCode();
        // Segments are hashed with the ordinal comparer, matching the ordinal comparison in
        // Equals, so equal scopes always hash alike.
        foreach (var seg in Segments) hc.Add(seg, StringComparer.Ordinal);
        return hc.ToHashCode();
    }

    public override string ToString() => "[" + string.Join(", ", Segments) + "]";
}
