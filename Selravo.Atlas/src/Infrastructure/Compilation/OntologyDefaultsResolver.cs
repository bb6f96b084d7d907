/*
 * Works out which default property configurations apply to an instance of a node or relationship
 * type by merging the defaults declared on that type and on each of its ancestors. The constructor
 * indexes properties that have a default config by each type they attach to. It also indexes node
 * and relationship definitions by URI so that parent links can be followed. GetEffective walks
 * upward from the given type, keeps the nearest declaration of each property, and caches the
 * merged map per instance type.
 */
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Compilation;

internal sealed class OntologyDefaultsResolver
{
    private readonly Dictionary<string, Dictionary<string, PropertyConfiguration>> _ontologyDefaultsByType;
    private readonly Dictionary<string, NodeDefinition> _nodeTypeByUri;
    private readonly Dictionary<string, RelationshipDefinition> _relationshipByUri;
    private readonly Dictionary<string, IReadOnlyDictionary<string, PropertyConfiguration>> _effectiveDefaultsByInstanceType =
        new(StringComparer.Ordinal);
    private readonly IReadOnlyDictionary<string, PropertyConfiguration> _emptyDefaults =
        new Dictionary<string, PropertyConfiguration>(0);

    public OntologyDefaultsResolver(
        IOntologyStore ontology,
        IReadOnlyList<NodeDefinition> nodeTypes,
        IReadOnlyList<RelationshipDefinition> relationships)
    {
        // Each property with a DefaultConfig contributes one entry per attached type, so a
        // property P attached to A and B gives A→{P} and B→{P}.
        _ontologyDefaultsByType = ontology.GetProperties()
            .Where(p => p.DefaultConfig is not null)
            .SelectMany(p => p.AttachedTypes.Select(d => (DefaultUri: d, PropertyUri: p.Uri, Config: p.DefaultConfig!)))
            .GroupBy(x => x.DefaultUri, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.ToDictionary(x => x.PropertyUri, x => x.Config, StringComparer.Ordinal),
                StringComparer.Ordinal);

        _nodeTypeByUri = nodeTypes.ToDictionary(n => n.Uri, n => n, StringComparer.Ordinal);
        _relationshipByUri = relationships.ToDictionary(r => r.Uri, r => r, StringComparer.Ordinal);
    }

    private string? GetParentType(string typeUri)
    {
        // Node types are checked before relationships, so a URI present in both follows the node's
        // parent.
        if (_nodeTypeByUri.TryGetValue(typeUri, out var nodeDef))
        {
            return nodeDef.ParentType;
        }

        if (_relationshipByUri.TryGetValue(typeUri, out var relDef))
        {
            return relDef.Parent;
        }

        // An unknown type ends the ancestor walk.
        return null;
    }

    public IReadOnlyDictionary<string, PropertyConfiguration> GetEffective(string instanceType)
    {
        if (_effectiveDefaultsByInstanceType.TryGetValue(instanceType, out var cached))
            return cached;

        Dictionary<string, PropertyConfiguration>? merged = null;
        var visited = new HashSet<string>(StringComparer.Ordinal);

        var current = instanceType;
        // The visited set stops parent cycles. For example, A→B→A halts after B instead of
        // looping.
        while (current != null && visited.Add(current))
        {
            if (_ontologyDefaultsByType.TryGetValue(current, out var sourceDefaults))
            {
                merged ??= new Dictionary<string, PropertyConfiguration>(StringComparer.Ordinal);
                foreach (var (propertyUri, config) in sourceDefaults)
                {
                    // TryAdd keeps the first value seen, so the closer type wins. If A sets P=x
                    // and its parent sets P=y, the result holds P=x.
                    merged.TryAdd(propertyUri, config);
                }
            }

            current = GetParentType(current);
        }

        // Types with no defaults anywhere in their chain share one empty map, and that map is
        // cached as well.
        IReadOnlyDictionary<string, PropertyConfiguration> result = merged ?? _emptyDefaults;
        _effectiveDefaultsByInstanceType[instanceType] = result;
        return result;
    }
}
