using System.Runtime.CompilerServices;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Traverses variable-length relationship paths using DFS.
/// For each input row, explores all paths of length [minHops..maxHops] from the source node.
/// Each emitted row has targetSlot set to a reached node reference.
/// When relationship variable or path variable is bound, the corresponding
/// row slot is set to a List&lt;EdgeRef&gt; (for relationship) or PathRef (for path) value.
/// </summary>
public class ExpandAllOperator : PhysicalOperator
{
    /// <summary>
    /// Hard cap on traversal depth to prevent unbounded resource consumption.
    /// Queries requesting more hops are silently clamped to this value.
    /// </summary>
    public const int HardMaxHops = 100;
    private readonly PhysicalOperator _input;
    private readonly int _sourceSlot;
    private readonly int _targetSlot;
    private readonly int? _relSlot;
    /// <summary>
    /// A null type set means every relationship type matches.
    /// </summary>
    private readonly HashSet<int>? _typeIds;
    private readonly RelationshipDirection _direction;
    private readonly int _minHops;
    private readonly int _maxHops;
    private readonly int? _pathSlot;

    // Per-row state
    private Row? _currentInputRow;
    private bool _inputExhausted;

    // Result buffer — one row at a time
    private Row? _current;

    // DFS frame state
    private readonly List<DfsFrame> _dfsStack = new();
    /// <summary>
    /// Edge keys on the current DFS path from the source row; an edge is followed at most once
    /// per path, and is released when the DFS backtracks past it.
    /// </summary>
    private readonly HashSet<long> _visitedEdges = new();

    public ExpandAllOperator(
        PhysicalOperator input,
        int sourceSlot,
        int targetSlot,
        int? relSlot,
        HashSet<int>? typeIds,
        RelationshipDirection direction,
        int minHops = 1,
        int? maxHops = null,
        int? pathSlot = null)
    {
        _input = input;
        _sourceSlot = sourceSlot;
        _targetSlot = targetSlot;
        _relSlot = relSlot;
        _typeIds = typeIds;
        _direction = direction;
        _minHops = minHops;
        _pathSlot = pathSlot;
        // With no maxHops given, the limit is HardMaxHops; larger requests are clamped, so 500
        // becomes 100.
        int requestedMax = maxHops ?? HardMaxHops;
        _maxHops = Math.Min(requestedMax, HardMaxHops);
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        _inputExhausted = false;
        _current = new Row(SlotCount);
        _dfsStack.Clear();
        _visitedEdges.Clear();
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (true)
        {
            // If we have an active DFS stack, continue it
            if (_dfsStack.Count > 0)
            {
                int frameIdx = _dfsStack.Count - 1;
                DfsFrame frame = _dfsStack[frameIdx];

                // The frame's neighbours are exhausted, so it is popped to return to the parent
                // frame.
                if (frame.EdgeIdx >= frame.Neighbors.Length)
                {
                    _dfsStack.RemoveAt(frameIdx);
                    if (frame.HasIncomingEdge)
                        _visitedEdges.Remove(EdgeKey(frame.IncomingSrcId, frame.IncomingTgtId, frame.IncomingTypeId, frame.IncomingEdgeEntityId));
                    continue;
                }

                int targetId = frame.Neighbors[frame.EdgeIdx];
                int localEdgeTypeId = frame.EdgeTypes[frame.EdgeIdx];
                int edgeEntityId = frame.EdgeEntityIds[frame.EdgeIdx];
                // The frame is a struct, so the advanced index must be written back into the list
                // or the same edge would be read again.
                frame.EdgeIdx++;
                _dfsStack[frameIdx] = frame;

                // Type filter
                if (_typeIds is not null && !_typeIds.Contains(localEdgeTypeId))
                    continue;

                // Compute edge tuple key to deduplicate
                int srcId, tgtId;
                // For Both, endpoints are ordered by id so the edge seen from either side gives
                // the same key; for one direction, the key follows the edge's real direction.
                if (_direction == RelationshipDirection.Both)
                {
                    // A self-loop is listed among both the outgoing and the incoming edges, so
                    // only its outgoing occurrence is followed.
                    if (targetId == frame.EntityId && frame.EdgeIdx - 1 >= frame.OutgoingCount)
                        continue;
                    srcId = Math.Min(frame.EntityId, targetId);
                    tgtId = Math.Max(frame.EntityId, targetId);
                }
                else if (_direction == RelationshipDirection.Outgoing)
                {
                    srcId = frame.EntityId;
                    tgtId = targetId;
                }
                else // Incoming
                {
                    srcId = targetId;
                    tgtId = frame.EntityId;
                }
                // Packs source into the high 32 bits and target into the low 32 bits, then mixes
                // in the type and edge id. For example, src 1 and tgt 2 give 0x1_00000002 before mixing.
                long edgeKey = EdgeKey(srcId, tgtId, localEdgeTypeId, edgeEntityId);
                if (!_visitedEdges.Add(edgeKey))
                    continue;

                int depth = frame.Depth + 1;
                // Paths shorter than minHops are only traversed, never emitted; with minHops 0,
                // depth is always at least 1, so the source itself is never emitted.
                if (depth >= _minHops)
                {
                    EmitResult(targetId, srcId, tgtId, localEdgeTypeId, edgeEntityId);
                    // The frame is pushed before returning, so the next call continues depth-first
                    // below the emitted node.
                    if (depth < _maxHops)
                        PushFrame(targetId, depth, srcId, tgtId, localEdgeTypeId, edgeEntityId, hasIncomingEdge: true);
                    else
                        _visitedEdges.Remove(edgeKey);
                    return true;
                }

                if (depth < _maxHops)
                    PushFrame(targetId, depth, srcId, tgtId, localEdgeTypeId, edgeEntityId, hasIncomingEdge: true);
                else
                    _visitedEdges.Remove(edgeKey);
                continue;
            }

            // Need next input row
            bool hasNext = _inputExhausted || !await _input.MoveNextAsync();
            if (hasNext)
            {
                _inputExhausted = true;
                return false;
            }

            _currentInputRow = _input.Current;
            EntityRef sourceRef = (EntityRef)_currentInputRow[_sourceSlot];

            // Initialize DFS stack from source
            _dfsStack.Clear();
            // Visited edges are cleared for each source row, so edges can be reused across
            // different source rows.
            _visitedEdges.Clear();
            PushFrame(sourceRef.EntityId, depth: 0, hasIncomingEdge: false);
        }
    }

    private int GetForwardEdgeEntityId(int entityId, int localIndex)
    {
        return Context.World.EdgeIds[Context.World.NodeOffsets[entityId] + localIndex];
    }

    private int GetIncomingEdgeEntityId(int entityId, int localIndex)
    {
        ReadOnlySpan<int> ids = Context.World.GetIncomingEdgeIds(entityId);
        // Returns -1 when the incoming id list is shorter than the neighbour list.
        return localIndex < ids.Length ? ids[localIndex] : -1;
    }

    private static long EdgeKey(int srcId, int tgtId, int typeId, int edgeEntityId)
    {
        long edgeKey = (long)srcId << 32 | (tgtId & 0xFFFFFFFFL);
        edgeKey = edgeKey * 397 ^ typeId;
        return edgeKey * 397 ^ edgeEntityId;
    }

    private void PushFrame(int entityId, int depth, int incomingSrcId = 0, int incomingTgtId = 0, int incomingTypeId = 0, int incomingEdgeEntityId = -1, bool hasIncomingEdge = true)
    {
        int[] neighbors, edgeTypes, entityIds;
        int outgoingCount = 0;

        if (_direction == RelationshipDirection.Both)
        {
            ReadOnlySpan<int> outN = Context.World.GetNeighbors(entityId);
            ReadOnlySpan<int> outT = Context.World.GetEdgeTypes(entityId);
            ReadOnlySpan<int> inN = Context.World.GetIncomingNeighbors(entityId);
            ReadOnlySpan<int> inT = Context.World.GetIncomingEdgeTypes(entityId);

            // Outgoing edges take the first part of the arrays and incoming edges the rest; the
            // edge type and edge entity arrays line up with neighbors by index.
            neighbors = new int[outN.Length + inN.Length];
            edgeTypes = new int[outT.Length + inT.Length];
            entityIds = new int[neighbors.Length];

            outN.CopyTo(neighbors);
            inN.CopyTo(neighbors.AsSpan(outN.Length));
            outT.CopyTo(edgeTypes);
            inT.CopyTo(edgeTypes.AsSpan(outT.Length));
            outgoingCount = outN.Length;

            for (int i = 0; i < outN.Length; i++)
                entityIds[i] = GetForwardEdgeEntityId(entityId, i);
            for (int i = 0; i < inN.Length; i++)
                entityIds[outN.Length + i] = GetIncomingEdgeEntityId(entityId, i);
        }
        else if (_direction == RelationshipDirection.Outgoing)
        {
            ReadOnlySpan<int> n = Context.World.GetNeighbors(entityId);
            ReadOnlySpan<int> t = Context.World.GetEdgeTypes(entityId);
            neighbors = n.ToArray();
            edgeTypes = t.ToArray();
            entityIds = new int[neighbors.Length];
            for (int i = 0; i < neighbors.Length; i++)
                entityIds[i] = GetForwardEdgeEntityId(entityId, i);
        }
        else // Incoming
        {
            ReadOnlySpan<int> n = Context.World.GetIncomingNeighbors(entityId);
            ReadOnlySpan<int> t = Context.World.GetIncomingEdgeTypes(entityId);
            neighbors = n.ToArray();
            edgeTypes = t.ToArray();
            entityIds = new int[neighbors.Length];
            for (int i = 0; i < neighbors.Length; i++)
                entityIds[i] = GetIncomingEdgeEntityId(entityId, i);
        }

        // Neighbour arrays are copied into the frame so each frame iterates its own snapshot.
        _dfsStack.Add(new DfsFrame
        {
            EntityId = entityId,
            Depth = depth,
            EdgeIdx = 0,
            Neighbors = neighbors,
            EdgeTypes = edgeTypes,
            EdgeEntityIds = entityIds,
            OutgoingCount = outgoingCount,
            VisitedEdgesSnapshot = _visitedEdges.Count,
            IncomingSrcId = incomingSrcId,
            IncomingTgtId = incomingTgtId,
            IncomingTypeId = incomingTypeId,
            IncomingEdgeEntityId = incomingEdgeEntityId,
            HasIncomingEdge = hasIncomingEdge,
        });
    }

    private void EmitResult(int entityId, int srcId, int tgtId, int edgeTypeId, int edgeEntityId)
    {
        // Copy input row
        for (int i = 0; i < _currentInputRow!.SlotCount && i < _current!.SlotCount; i++)
            _current[i] = _currentInputRow[i];

        EntityLocation loc = Context.World.GetLocation(entityId);
        _current[_targetSlot] = new EntityRef(entityId, loc.ArchetypeId, loc.Row);

        // Bind relationship or path variable if requested
        if (_relSlot.HasValue || _pathSlot.HasValue)
        {
            List<EntityRef> entities = new();
            List<EdgeRef> edges = new();

            // Start from source entity
            EntityRef sourceEntity = (EntityRef)_currentInputRow[_sourceSlot];
            entities.Add(sourceEntity);

            // Trace back through DFS stack to find path
            foreach (DfsFrame f in _dfsStack)
            {
                // Skip the root frame (source node) — it has no incoming edge
                if (!f.HasIncomingEdge)
                    continue;

                edges.Add(new EdgeRef(f.IncomingSrcId, f.IncomingTgtId, f.IncomingTypeId, f.IncomingEdgeEntityId));
                EntityLocation nodeLoc = Context.World.GetLocation(f.EntityId);
                entities.Add(new EntityRef(f.EntityId, nodeLoc.ArchetypeId, nodeLoc.Row));
            }

            // Add the current edge
            edges.Add(new EdgeRef(srcId, tgtId, edgeTypeId, edgeEntityId));

            // Add target entity
            EntityLocation targetLoc = Context.World.GetLocation(entityId);
            entities.Add(new EntityRef(entityId, targetLoc.ArchetypeId, targetLoc.Row));

            if (_relSlot.HasValue)
                _current[_relSlot.Value] = new List<EdgeRef>(edges);
            if (_pathSlot.HasValue)
                _current[_pathSlot.Value] = new PathRef(entities, edges);
        }
    }

    public override Row Current => _current!;

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }

    private struct DfsFrame
    {
        public int EntityId;
        public int Depth;
        public int EdgeIdx;
        public int[] Neighbors;
        public int[] EdgeTypes;
        public int[] EdgeEntityIds;
        public int OutgoingCount;
        public int VisitedEdgesSnapshot;
        public int IncomingSrcId;
        public int IncomingTgtId;
        public int IncomingTypeId;
        public int IncomingEdgeEntityId;
        public bool HasIncomingEdge;
    }
}
