using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Analysis
{
    /// <summary>
    /// The kind of binding a variable name represents in the query scope.
    /// </summary>
    public enum VariableKind
    {
        /// <summary>A node from a MATCH pattern — resolves to an entity reference.</summary>
        Node,
        /// <summary>A single relationship from a MATCH pattern.</summary>
        Relationship,
        /// <summary>A list of relationships from a variable-length pattern (*min..max).</summary>
        RelationshipList,
        /// <summary>A named path (p = (a)-[r]->(b)).</summary>
        Path,
        /// <summary>A derived column introduced by UNWIND, WITH, or RETURN.</summary>
        Projection,
    }

    /// <summary>
    /// A name bound in the current query scope with enough metadata for downstream
    /// consumers (query planner, query engine) to resolve property access directly.
    /// </summary>
    public sealed record VariableBinding(
        string Name,
        VariableKind Kind,
        string OriginClause,
        // For Node variables: property name → lookup entry for the resolved component/column.
        // Null if the node has no resolved properties (e.g. bare label match with no property access).
        IReadOnlyDictionary<string, PropertyLookupEntry>? PropertyNames = null,
        // For Node variables: the set of archetype IDs this variable may be instantiated from,
        // determined by label resolution at analysis time.
        IReadOnlyList<int>? ArchetypeIds = null
    );

    /// <summary>
    /// A flat set of variable bindings. Child and projected scopes are built by copying
    /// bindings (EXISTS subqueries, WITH projections).
    /// </summary>
    public class VariableScope
    {
        /// <summary>
        /// Uses the default string comparer, so names match ordinally and case-sensitively.
        /// </summary>
        private readonly Dictionary<string, VariableBinding> _bindings = new();

        /// <summary>
        /// Defines a variable in this scope. If the name already exists, the existing
        /// binding is preserved — Cypher re-declarations in the same scope are no-ops.
        /// </summary>
        public void Define(string name, VariableKind kind, string originClause,
            IReadOnlyDictionary<string, PropertyLookupEntry>? propertyNames = null,
            IReadOnlyList<int>? archetypeIds = null)
        {
            // First definition wins: a later Define with another kind, origin or property map is
            // ignored without error.
            if (_bindings.ContainsKey(name))
                return;

            _bindings[name] = new VariableBinding(name, kind, originClause, propertyNames, archetypeIds);
        }

        /// <summary>
        /// Returns true if the name is bound in this scope.
        /// </summary>
        public bool IsDefined(string name) => _bindings.ContainsKey(name);

        /// <summary>
        /// Retrieves the binding for a name, or null if not found in this scope.
        /// </summary>
        public VariableBinding? TryGet(string name) =>
            _bindings.TryGetValue(name, out var binding) ? binding : null;

        /// <summary>All bindings in this scope.</summary>
        public IReadOnlyDictionary<string, VariableBinding> All => _bindings;

        /// <summary>
        /// Creates a child scope holding a copy of all bindings of this scope.
        /// Used for EXISTS subqueries and WITH projections.
        /// </summary>
        public VariableScope CreateChild()
        {
            var child = new VariableScope();
            // The dictionary is new, so names defined in the child never appear in the parent; the
            // binding records themselves are shared, not cloned.
            foreach (var (name, binding) in _bindings)
                child._bindings[name] = binding;
            return child;
        }

        /// <summary>
        /// Creates a projected scope — only the given names survive.
        /// Used to implement WITH/YIELD ProjectionBody semantics.
        /// </summary>
        public VariableScope ProjectTo(IEnumerable<string> projectedNames)
        {
            // Starts empty: any name of this scope not listed drops out of scope.
            var projected = new VariableScope();
            foreach (var name in projectedNames)
            {
                // Names with no binding here are skipped without error; a name listed twice just
                // writes the same binding again.
                if (_bindings.TryGetValue(name, out var binding))
                    projected._bindings[name] = binding with { OriginClause = "WITH" };
            }
            // Every surviving binding reports WITH as its origin, whatever clause asked for the
            // projection; kind, properties and archetypes stay as they were.
            return projected;
        }
    }
}
