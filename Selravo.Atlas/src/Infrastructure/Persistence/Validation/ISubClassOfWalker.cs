namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Walks the rdfs:subClassOf ancestor chain across every loaded ontology
/// (main persistence + every loaded library).
/// </summary>
public interface ISubClassOfWalker
{
    /// <summary>
    /// True iff <paramref name="childUri"/> is a subClassOf descendant of
    /// <paramref name="candidateAncestor"/>.
    /// </summary>
    bool IsSubClassOf(string childUri, string candidateAncestor);
}
