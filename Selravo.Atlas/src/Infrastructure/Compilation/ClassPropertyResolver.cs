using Selravo.Atlas.Infrastructure.Persistence;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Ontology-backed replacement for the legacy per-class document
/// properties file (<c>ClassPropertiesStore</c>, retired on the
/// per-instance move). Returns the property URIs attached to a class
/// via its ontology <c>RelationshipDefinition.Properties</c> list.
/// Predicate-IRI-keyed mirror of the file: both key on the predicate
/// URI, so consumers that walked the attachment list keep working.
/// </summary>
public sealed class ClassPropertyResolver
{
    private readonly IOntologyStore _ontology;

    public ClassPropertyResolver(IOntologyStore ontology)
    {
        _ontology = ontology;
    }

    /// <summary>
    /// Returns the predicate URIs attached to <paramref name="classUri"/>.
    /// Empty when the class isn't a declared relationship URI.
    /// Predicate-IRI-keyed mirror of the dropped file.
    /// </summary>
    public IReadOnlyList<string> GetAttachedPropertyUris(string classUri)
    {
        // A class with no declared relationship definition yields an empty list rather than null,
        // so callers can iterate without a null check.
        var def = _ontology.GetRelationship(classUri);
        return def is null ? [] : def.Properties;
    }
}
