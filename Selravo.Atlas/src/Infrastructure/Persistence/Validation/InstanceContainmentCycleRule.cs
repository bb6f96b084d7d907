using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// I-B8 — Containment graph rule.
/// 
/// Detects cycles in the containment structure formed by <c>atlas:contains</c>-typed relationships.
/// Each of these relationships represents a parent-child edge from sourceEndpoint to targetEndpoint.
/// 
/// If a cycle exists (A → B → A), it indicates a logical error in the data model, as containment
/// cannot be mutual.
/// 
/// The rule uses depth-first search (DFS) with three-colour marking to detect cycles efficiently.
/// </summary>
public sealed class InstanceContainmentCycleRule : IValidationRule
{
    private const string RuleId = "I-B8";
    private readonly IOntologyStore _ontology;
    private readonly IInstanceMapStore _instanceMaps;
    private static readonly IReadOnlyCollection<string> _ruleIds = new[] { "I-B8" };

    /// <summary>
    /// Initializes a new instance of the <see cref="InstanceContainmentCycleRule"/> class.
    /// </summary>
    public InstanceContainmentCycleRule(IOntologyStore ontology, IInstanceMapStore instanceMaps)
    {
        _ontology = ontology ?? throw new ArgumentNullException(nameof(ontology));
        _instanceMaps = instanceMaps ?? throw new ArgumentNullException(nameof(instanceMaps));
    }

    /// <inheritdoc />
    public ValidationPhase Phase => ValidationPhase.InstanceSemantic;

    /// <inheritdoc />
    public IReadOnlyCollection<string> RuleIds => _ruleIds;

    /// <inheritdoc />
    public void Apply(ValidationContext context)
    {
        // ---- Phase 1: Build the set of contains-typed relationship URIs ----
        var containsTypeUris = new HashSet<string>(StringComparer.Ordinal);
        // Containment is a property of the relationship type; instances are matched to it by URI
        // further down.
        foreach (var rel in context.Relationships)
        {
            if (rel.IsContainment)
                containsTypeUris.Add(rel.Uri);
        }

        // If no containment relationships are defined, no instances use them, so no cycles possible.
        if (containsTypeUris.Count == 0)
            return;

        // ---- Phase 2: Build the containment graph from instance relationships ----
        // Map: sourceEndpoint → list of targetEndpoint (containment edges)
        var graph = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Tracked separately because instances whose type is containment may all lack endpoints,
        // leaving the graph empty.
        bool hasContainmentEdges = false;

        foreach (var instance in context.AllExpandedInstances)
        {
            if (instance == null)
                continue;

            // Filter to only containment-typed relationships
            if (!containsTypeUris.Contains(instance.InstanceType))
                continue;

            // Both endpoints must be present
            if (string.IsNullOrEmpty(instance.SourceEndpoint) || string.IsNullOrEmpty(instance.TargetEndpoint))
                continue;

            if (!graph.TryGetValue(instance.SourceEndpoint, out var children))
            {
                children = new List<string>();
                graph[instance.SourceEndpoint] = children;
            }
            // Duplicate edges are kept; they only add repeat neighbours and cannot create a false
            // cycle.
            children.Add(instance.TargetEndpoint);
            hasContainmentEdges = true;
        }

        // If no containment edges resolved from instances, nothing to check.
        if (!hasContainmentEdges)
            return;

        // ---- Phase 3: DFS cycle detection with three-colour marking ----
        var colour = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var key in graph.Keys)
        {
            // Colours: 0 white (unvisited), 1 grey (on the current DFS path), 2 black (finished).
            colour.TryAdd(key, 0); // WHITE
        }
        foreach (var children in graph.Values)
        {
            foreach (var child in children)
            {
                // Leaf targets get a colour too, so colour[node] lookups for any endpoint never
                // miss.
                colour.TryAdd(child, 0); // WHITE
            }
        }

        // Track parent for each node in the DFS stack to reconstruct the cycle
        var parent = new Dictionary<string, string>(StringComparer.Ordinal);

        // Shared colour and parent maps across starts mean each node is fully explored at most
        // once over all calls.
        foreach (var node in graph.Keys)
        {
            if (colour[node] != 0) // Not WHITE
                continue;

            // A self-edge A → A shows as A → A, since A is grey when its own edge is seen.
            var cycle = DfsFindCycle(node, graph, colour, parent);
            if (cycle != null)
            {
                var pathStr = string.Join(" → ", cycle);
                // Reported at pass scope because a cycle can span instances from several map
                // files.
                context.Report(
                    Scope.Pass,
                    new ValidationViolation(
                        RuleId: RuleId,
                        Severity: ValidationSeverity.Error,
                        FilePath: "instances/",
                        JsonPointer: "/",
                        InstanceId: cycle[0],
                        Message: $"Detected a containment cycle: {pathStr}. " +
                                 $"atlas:contains-based relationships must form an acyclic graph."));
                // Stop after first cycle to avoid reporting multiple cycles for one structural issue
                return;
            }
        }
    }

    /// <summary>
    /// Performs iterative DFS with three-colour marking to detect first cycle.
    /// </summary>
    /// <returns>
    /// Cycle path as list of URIs: [start, ..., back-edge target], or null if no cycle found.
    /// </returns>
    private static List<string>? DfsFindCycle(
        string start,
        Dictionary<string, List<string>> adjacency,
        Dictionary<string, int> colour,
        Dictionary<string, string> parent)
    {
        // Explicit stack of (node, enumerator) pairs replaces recursion, so a deep hierarchy
        // cannot overflow the call stack.
        var stack = new Stack<(string node, IEnumerator<string> iter)>();

        colour[start] = 1; // GREY
        stack.Push((start, GetNeighbours(start, adjacency).GetEnumerator()));

        while (stack.Count > 0)
        {
            var (node, iter) = stack.Peek();

            // A node turns black only once all children are done; it then stops counting as an
            // ancestor for later back-edges.
            if (!iter.MoveNext())
            {
                // Exhausted neighbours
                colour[node] = 2; // BLACK
                stack.Pop();
                continue;
            }

            var neighbour = iter.Current;
            if (!colour.TryGetValue(neighbour, out var col))
                col = 0;

            // Meeting a grey node means it is an ancestor on the current path, i.e. a back-edge
            // closes a cycle.
            if (col == 1)
            {
                // Back-edge: found a cycle. Reconstruct the path.
                var cycle = new List<string> { neighbour };
                var u = node;
                // Walks parent links from node back to the grey ancestor; e.g. A → B → C with edge
                // C → A collects A, C, B, then A, and reversal gives A → B → C → A.
                while (u != neighbour)
                {
                    cycle.Add(u);
                    if (!parent.TryGetValue(u, out u))
                        break; // Shouldn't happen but be defensive
                }
                cycle.Add(neighbour); // Close the loop
                cycle.Reverse();
                return cycle;
            }

            // Black neighbours are skipped: anything reachable from them was already searched with
            // no cycle found.
            if (col == 0)
            {
                // WHITE — recurse
                colour[neighbour] = 1; // GREY
                // Parent is only written when a node is first entered, so the walk-back follows
                // the current DFS path.
                parent[neighbour] = node;
                stack.Push((neighbour, GetNeighbours(neighbour, adjacency).GetEnumerator()));
            }
            // If BLACK, skip — already fully explored, no cycle here
        }

        return null;
    }

    /// <summary>
    /// Get neighbours for a node, or empty list if node has no outgoing edges.
    /// </summary>
    private static IEnumerable<string> GetNeighbours(
        string node,
        Dictionary<string, List<string>> adjacency) =>
        adjacency.TryGetValue(node, out var neighbours) ? neighbours : Array.Empty<string>();
}
