/*
 * For each input row whose source and target slots hold entities, runs a breadth-first search over
 * the world's entity edges and emits one row per shortest path found. Each emitted row copies the
 * input slots, binds a PathRef and can also bind the path's edge list. RunBfs records the parent
 * step that reached each node it visits. ReconstructPath follows the first recorded entry back
 * from the target. All-paths mode keeps every parent found at the same depth, and
 * ReconstructAllPaths enumerates those parents recursively. The paths for one input row are
 * buffered and drained before the next row is pulled.
 */
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// BFS-based shortest path (or all shortest paths) between two entity slots,
/// evaluated for each input row. Relationship slot is optional (anonymous rels).
/// </summary>
public class ShortestPathOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly int _sourceSlot;
    private readonly int _targetSlot;
    private readonly int _pathSlot;
    private readonly int? _relSlot;        // null if rel is anonymous
    private readonly HashSet<int>? _typeIds;
    private readonly RelationshipDirection _direction;
    /// <summary>
    /// Null means the search uses DefaultMaxDepth, which is 100 levels.
    /// </summary>
    private readonly int? _maxDepth;
    /// <summary>
    /// When true, every shortest path is returned instead of only the first one found.
    /// </summary>
    private readonly bool _allPaths;

    private Row? _currentInputRow;
    private bool _inputExhausted;

    // Pre-computed output rows from BFS (shortestPath yields at most 1, allShortestPaths N)
    private List<PathRef> _results = [];
    /// <summary>
    /// Index of the next buffered path to emit; when it reaches _results.Count, a new input row is
    /// needed.
    /// </summary>
    private int _resultIdx;
    private Row _current = null!;

    public ShortestPathOperator(
        PhysicalOperator input,
        int sourceSlot, int targetSlot, int pathSlot,
        int? relSlot,
        HashSet<int>? typeIds,
        RelationshipDirection direction,
        int? maxDepth,
        bool allPaths)
    {
        _input = input;
        _sourceSlot = sourceSlot;
        _targetSlot = targetSlot;
        _pathSlot = pathSlot;
        _relSlot = relSlot;
        _typeIds = typeIds;
        _direction = direction;
        _maxDepth = maxDepth;
        _allPaths = allPaths;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        _inputExhausted = false;
        _current = new Row(SlotCount);
        _results = [];
        _resultIdx = 0;
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        // Drain buffered results first
        while (_resultIdx >= _results.Count)
        {
            // Get next input row and run BFS
            if (_inputExhausted || !await _input.MoveNextAsync())
            {
                // The exhausted flag keeps later calls from pulling again from a finished input.
                _inputExhausted = true;
                return false;
            }

            _currentInputRow = _input.Current;
            var sourceRef = _currentInputRow[_sourceSlot];
            var targetRef = _currentInputRow[_targetSlot];

            // A row with a null endpoint produces no output, and the loop moves on to the next
            // input row.
            if (sourceRef is null || targetRef is null)
                continue;

            // Non-null endpoints must be EntityRef values, because the casts require it.
            var sourceEntity = (EntityRef)sourceRef;
            var targetEntity = (EntityRef)targetRef;

            // When no path exists within the depth limit the result is empty, so the while
            // condition still holds and the next input row is pulled.
            _results = RunBfs(sourceEntity.EntityId, targetEntity.EntityId);
            _resultIdx = 0;
        }

        // Emit one result row per buffered path
        var pathRef = _results[_resultIdx++];
        EmitResult(pathRef);
        return true;
    }

    private void EmitResult(PathRef pathRef)
    {
        // Copy input bindings
        for (var i = 0; i < _currentInputRow!.SlotCount && i < _current.SlotCount; i++)
            _current[i] = _currentInputRow[i];

        _current[_pathSlot] = pathRef;

        // The relationship slot receives a new list built from the path's edges.
        if (_relSlot.HasValue)
            _current[_relSlot.Value] = pathRef.Relationships.ToList();
    }

    private List<PathRef> RunBfs(int sourceId, int targetId)
    {
        // Equal endpoints return a single path with one node and no edges, in both modes, without
        // running any search.
        if (sourceId == targetId)
        {
            // Path of zero length — source == target
            var loc = Context.World.GetLocation(sourceId);
            var entRef = new EntityRef(sourceId, loc.ArchetypeId, loc.Row);
            return [new PathRef(new[] { entRef }, [])];
        }

        const int DefaultMaxDepth = 100;
        // Depth counts edges. With a maximum of 2, the loop runs for depths 0 and 1, so paths of
        // up to 2 edges can be found.
        var max = _maxDepth ?? DefaultMaxDepth;

        // BFS with parent tracking
        // parentMap[node] = all (parent, edge source, edge target, relTypeId, edge id) entries that reach node at the same BFS depth
        var parentMap = new Dictionary<int, List<(int Parent, int EdgeSource, int EdgeTarget, int TypeId, int GlobalEdgeIdx)>>();
        // The source gets an empty parent list so that it counts as visited and stops
        // reconstruction.
        parentMap[sourceId] = [];

        var frontier = new List<int> { sourceId };
        var foundDepth = -1;

        for (var depth = 0; depth < max && frontier.Count > 0; depth++)
        {
            if (foundDepth >= 0 && !_allPaths)
                break;
            // In all-paths mode, once the target has been reached at depth d+1, the search stops
            // as soon as depth exceeds that value.
            if (foundDepth >= 0 && depth > foundDepth)
                break;

            var nextFrontier = new List<int>();

            foreach (var current in frontier)
            {
                int[] neighbors, types, edgeParents, edgeSourceArches, edgeGlobalIndices;

                if (_direction == RelationshipDirection.Both)
                {
                    // Explicit `--`: traverse both outgoing and incoming edges.
                    var outNeighbors = Context.World.GetNeighbors(current).ToArray();
                    var outTypes = Context.World.GetEdgeTypes(current).ToArray();
                    var inNeighbors = Context.World.GetIncomingNeighbors(current).ToArray();
                    var inTypes = Context.World.GetIncomingEdgeTypes(current).ToArray();
                    // The incoming edge id array can be shorter than the neighbor list; for any
                    // missing position the code stores -1.
                    var inIds = Context.World.GetIncomingEdgeIds(current);

                    neighbors = new int[outNeighbors.Length + inNeighbors.Length];
                    types = new int[outTypes.Length + inTypes.Length];
                    // Five parallel arrays describe each candidate edge: neighbor, type, edge
                    // source node (edgeParents), edge target node (edgeSourceArches) and edge id.
                    // Stored edges therefore keep their real direction whatever the traversal
                    // direction.
                    edgeParents = new int[neighbors.Length];
                    edgeSourceArches = new int[neighbors.Length];
                    edgeGlobalIndices = new int[neighbors.Length];

                    for (var i = 0; i < outNeighbors.Length; i++)
                    {
                        neighbors[i] = outNeighbors[i];
                        types[i] = outTypes[i];
                        edgeParents[i] = current;
                        edgeSourceArches[i] = outNeighbors[i];
                        // Outgoing edge ids are read by position at NodeOffsets[current] + i in
                        // EdgeIds. This relies on GetNeighbors listing the node's outgoing edges
                        // in that same order.
                        edgeGlobalIndices[i] = Context.World.EdgeIds[Context.World.NodeOffsets[current] + i];
                    }
                    for (var i = 0; i < inNeighbors.Length; i++)
                    {
                        var frontierIdx = outNeighbors.Length + i;
                        neighbors[frontierIdx] = inNeighbors[i];
                        types[frontierIdx] = inTypes[i];
                        edgeParents[frontierIdx] = inNeighbors[i]; // source = the other node
                        edgeSourceArches[frontierIdx] = current;
                        edgeGlobalIndices[frontierIdx] = inIds.Length > i ? inIds[i] : -1;
                    }
                }
                else if (_direction == RelationshipDirection.Outgoing)
                {
                    neighbors = Context.World.GetNeighbors(current).ToArray();
                    types = Context.World.GetEdgeTypes(current).ToArray();
                    edgeParents = Enumerable.Repeat(current, neighbors.Length).ToArray();
                    edgeSourceArches = neighbors; // outgoing targets ARE the frontier ids
                    edgeGlobalIndices = new int[neighbors.Length];
                    for (var i = 0; i < neighbors.Length; i++)
                        edgeGlobalIndices[i] = Context.World.EdgeIds[Context.World.NodeOffsets[current] + i];
                }
                else // Incoming
                {
                    neighbors = Context.World.GetIncomingNeighbors(current).ToArray();
                    types = Context.World.GetIncomingEdgeTypes(current).ToArray();
                    // For incoming edges the neighbor is the edge source and current is the edge
                    // target.
                    edgeParents = neighbors;
                    edgeSourceArches = Enumerable.Repeat(current, neighbors.Length).ToArray();
                    var inIds = Context.World.GetIncomingEdgeIds(current);
                    edgeGlobalIndices = new int[neighbors.Length];
                    for (var i = 0; i < neighbors.Length; i++)
                        edgeGlobalIndices[i] = inIds.Length > i ? inIds[i] : -1;
                }

                for (var i = 0; i < neighbors.Length; i++)
                {
                    var nb = neighbors[i];
                    var type = types[i];
                    var edgeParent = edgeParents[i];
                    var sourceArch = edgeSourceArches[i];
                    var globalIdx = edgeGlobalIndices[i];

                    // Filtered-out types are skipped before the visited check, so a node reachable
                    // only through other types stays unvisited.
                    if (_typeIds is not null && !_typeIds.Contains(type))
                        continue;

                    if (_allPaths)
                    {
                        // A node seen for the first time gets one parent and joins the next
                        // frontier. If that node is the target, foundDepth records its depth; for
                        // example, finding it while expanding depth 2 gives 3. A node seen again
                        // gets another parent only if it is already in nextFrontier, which means
                        // it was reached at the same depth; nodes from earlier levels are ignored.
                        if (!parentMap.ContainsKey(nb))
                        {
                            parentMap[nb] = [(current, edgeParent, sourceArch, type, globalIdx)];
                            nextFrontier.Add(nb);
                            if (nb == targetId)
                                foundDepth = depth + 1;
                        }
                        else if (nextFrontier.Contains(nb))
                        {
                            // Same depth — record this alternative parent
                            parentMap[nb].Add((current, edgeParent, sourceArch, type, globalIdx));
                        }
                    }
                    else
                    {
                        if (!parentMap.ContainsKey(nb))
                        {
                            parentMap[nb] = [(current, edgeParent, sourceArch, type, globalIdx)];
                            nextFrontier.Add(nb);
                            if (nb == targetId)
                            {
                                // First-path mode returns as soon as the target is first
                                // discovered. Because BFS expands level by level, that path has
                                // the fewest edges.
                                var path = ReconstructPath(sourceId, targetId, parentMap);
                                return [path];
                            }
                        }
                    }
                }
            }

            frontier = nextFrontier;
        }

        // All-paths mode reconstructs paths only when the target was reached; otherwise the empty
        // list below is returned.
        if (_allPaths && foundDepth >= 0)
            return ReconstructAllPaths(sourceId, targetId, parentMap);

        return [];
    }

    private PathRef ReconstructPath(int sourceId, int targetId, Dictionary<int, List<(int Parent, int EdgeSource, int EdgeTarget, int TypeId, int GlobalEdgeIdx)>> parentMap)
    {
        var nodes = new List<int>();
        var edges = new List<EdgeRef>();

        var current = targetId;
        while (current != sourceId)
        {
            nodes.Add(current);
            // Only the first recorded parent is followed, and in first-path mode it is the only
            // one.
            var entry = parentMap[current][0];
            edges.Add(new EdgeRef(entry.EdgeSource, entry.EdgeTarget, entry.TypeId, entry.GlobalEdgeIdx));
            current = entry.Parent;
        }
        nodes.Add(sourceId);
        // Nodes and edges are collected from the target back to the source, so both lists are
        // reversed to run from source to target. A path of n edges has n+1 nodes.
        nodes.Reverse();
        edges.Reverse();

        var entityRefs = nodes.Select(id =>
        {
            // Each node id is resolved through GetLocation to its archetype and row at the moment
            // of reconstruction.
            var loc = Context.World.GetLocation(id);
            return new EntityRef(id, loc.ArchetypeId, loc.Row);
        }).ToList();

        return new PathRef(entityRefs, edges);
    }

    private List<PathRef> ReconstructAllPaths(
        int sourceId, int targetId,
        Dictionary<int, List<(int Parent, int EdgeSource, int EdgeTarget, int TypeId, int GlobalEdgeIdx)>> parentMap)
    {
        var results = new List<PathRef>();
        // The stacks start with the target and grow toward the source as the recursion descends.
        var nodeStack = new List<int> { targetId };
        var edgeStack = new List<EdgeRef>();
        ReconstructAllPathsRec(sourceId, targetId, parentMap, nodeStack, edgeStack, results);
        return results;
    }

    private void ReconstructAllPathsRec(
        int sourceId, int current,
        Dictionary<int, List<(int Parent, int EdgeSource, int EdgeTarget, int TypeId, int GlobalEdgeIdx)>> parentMap,
        List<int> nodeStack, List<EdgeRef> edgeStack,
        List<PathRef> results)
    {
        // Reaching the source completes one path. Copies of the stacks are reversed, so the shared
        // stacks stay intact for backtracking.
        if (current == sourceId)
        {
            var nodes = new List<int>(nodeStack);
            nodes.Reverse();
            var edges = new List<EdgeRef>(edgeStack);
            edges.Reverse();

            var entityRefs = nodes.Select(id =>
            {
                var loc = Context.World.GetLocation(id);
                return new EntityRef(id, loc.ArchetypeId, loc.Row);
            }).ToList();

            results.Add(new PathRef(entityRefs, edges));
            return;
        }

        // A node with no parent entries ends this branch without adding a path.
        if (!parentMap.TryGetValue(current, out var parents))
            return;

        // Each same-depth parent opens a branch. After that branch returns, the pushed node and
        // edge are popped so the next sibling sees the same prefix. For example, a target with two
        // parents that are each one step from the source yields two paths.
        foreach (var (parent, edgeSource, edgeTarget, relTypeId, globalEdgeIdx) in parents)
        {
            nodeStack.Add(parent);
            edgeStack.Add(new EdgeRef(edgeSource, edgeTarget, relTypeId, globalEdgeIdx));
            ReconstructAllPathsRec(sourceId, parent, parentMap, nodeStack, edgeStack, results);
            nodeStack.RemoveAt(nodeStack.Count - 1);
            edgeStack.RemoveAt(edgeStack.Count - 1);
        }
    }

    public override Row Current => _current;

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }
}
