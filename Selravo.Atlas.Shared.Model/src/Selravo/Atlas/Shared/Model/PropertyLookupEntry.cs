namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Maps a compound Atlas property URI to its Selravo canonical component ID.
/// A URI is ambiguous when multiple entity types share the same property name
/// (e.g. two different entity types both declaring a property named "Value").
/// Because Atlas property URI is globally unique across all entity types, the URI
/// always resolves to exactly one component; AmbiguityCandidates surfaces
/// cross-entity-type sharing of a property name for diagnostic purposes.
/// </summary>
public readonly record struct PropertyLookupEntry(
    string PropertyUri,
    int ComponentId,
    IReadOnlyList<string>? AmbiguityCandidates = null)
{
    /// <summary>
    /// A single candidate, or a null or empty list, does not count as ambiguous.
    /// </summary>
    public bool IsAmbiguous => AmbiguityCandidates is { Count: > 1 };
}
