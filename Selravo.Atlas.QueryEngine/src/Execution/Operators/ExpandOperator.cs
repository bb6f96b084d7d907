/*
 * Expands each input row by one hop. It reads the source EntityRef from the source slot and loads
 * that node's neighbor and edge-type arrays for the configured direction. It then emits one row
 * per adjacent edge that passes the type filter, with the target node placed in the target slot.
 * For Both, outgoing entries come first and incoming entries follow, and _outgoingCount marks the
 * boundary. That boundary decides whether a self-loop is a duplicate and where the edge's global
 * id is looked up. When requested, the relationship slot gets an EdgeRef and the path slot gets a
 * one-hop PathRef. The output Row is reused across calls.
 */
using System.Runtime.CompilerServices;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class ExpandOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly int _sourceSlot;
    private readonly int _targetSlot;
    private readonly int? _relSlot;
    private readonly HashSet<int>? _typeIds;
    private readonly RelationshipDirection _direction;
    private readonly int? _pathSlot;

    // Per-row state
    private Row? _currentInputRow;
    /// <summary>
    /// Parallel arrays: _edgeTypes[i] is the type of the edge leading to _neighbors[i], and
    /// _edgeIdx is the next index to read.
    /// </summary>
    private int[] _neighbors = Array.Empty<int>();
    private int[] _edgeTypes = Array.Empty<int>();
    private int _edgeIdx;
    private int _outgoingCount; // number of outgoing edge slots (for Both dedup)
    private bool _inputExhausted;

    // Result buffer — one row at a time
    private Row? _current;

    // Both-direction edge dedup: only emit the first occurrence of each edge tuple
    private HashSet<long>? _seenEdges;

    public ExpandOperator(
        PhysicalOperator input,
        int sourceSlot,
        int targetSlot,
        int? relSlot,
        HashSet<int>? typeIds,
        RelationshipDirection direction,
        int? pathSlot = null)
    {
        _input = input;
        _sourceSlot = sourceSlot;
        _targetSlot = targetSlot;
        _relSlot = relSlot;
        _typeIds = typeIds;
        _direction = direction;
        _pathSlot = pathSlot;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        _inputExhausted = false;
        _edgeIdx = 0;
        _outgoingCount = 0;
        _neighbors = Array.Empty<int>();
        _edgeTypes = Array.Empty<int>();
        _current = new Row(SlotCount);
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (true)
        {
            // If we have an active neighbor list, try to emit from it
            if (_edgeIdx < _neighbors.Length)
            {
                int targetId = _neighbors[_edgeIdx];
                int localEdgeTypeId = _edgeTypes[_edgeIdx];
                // The index advances before any filtering so a skipped entry is not revisited.
                // From here on, _edgeIdx - 1 is the index of the entry being handled.
                _edgeIdx++;

                // Apply relationship type filter
                if (_typeIds is not null && !_typeIds.Contains(localEdgeTypeId))
                    continue;

                // For Both direction: deduplicate self-loops (radj contains forward neighbors)
                if (_direction == RelationshipDirection.Both && _seenEdges is not null)
                {
                    // For Both, a self-loop appears in both the outgoing and incoming lists,
                    // so only its outgoing occurrence is emitted.
                    EntityRef? both = (EntityRef?)_currentInputRow![_sourceSlot];
                    int srcId = both!.EntityId;
                    int tgtId = targetId;
                    // For example, source 5 with outgoing [5, 7] and incoming [5] gives combined
                    // [5, 7, 5] and _outgoingCount 2. The third entry has index 2 >= 2 and target
                    // equals source, so it is skipped.
                    if (srcId == tgtId && _edgeIdx - 1 >= _outgoingCount)
                        continue; // duplicate — skip
                }

                // Copy input row
                for (int i = 0; i < _currentInputRow!.SlotCount && i < _current!.SlotCount; i++)
                    _current[i] = _currentInputRow[i];

                // Set target entity
                EntityLocation loc = Context.World.GetLocation(targetId);
                // This is written after the input row is copied, so it overwrites whatever the
                // input had in the target slot.
                _current[_targetSlot] = new EntityRef(targetId, loc.ArchetypeId, loc.Row);

                // Bind relationship variable if requested
                if (_relSlot.HasValue || _pathSlot.HasValue)
                {
                    EntityRef src = (EntityRef)_currentInputRow[_sourceSlot];
                    int srcId = src.EntityId;
                    int idx = _edgeIdx - 1;
                    // An edge counts as incoming when it was found through the incoming list; for
                    // Both, that is any index at or past the outgoing block.
                    bool isIncoming = _direction == RelationshipDirection.Incoming
                        || (_direction == RelationshipDirection.Both && idx >= _outgoingCount);
                    int globalEdgeIdx;
                    EdgeRef rel;
                    if (isIncoming)
                    {
                        // For Both, the incoming list starts after the outgoing block. For
                        // example, idx 2 with _outgoingCount 2 is position 0 among incoming edge
                        // ids.
                        int radjIdx = _direction == RelationshipDirection.Both
                            ? idx - _outgoingCount
                            : idx;
                        ReadOnlySpan<int> incIds = Context.World.GetIncomingEdgeIds(srcId);
                        // A position beyond the incoming edge id list gives -1 as the edge id.
                        globalEdgeIdx = radjIdx < incIds.Length ? incIds[radjIdx] : -1;
                    }
                    else
                    {
                        // A node's outgoing edge ids are read as a run of EdgeIds starting at
                        // NodeOffsets[srcId], indexed like the neighbor list.
                        globalEdgeIdx = Context.World.EdgeIds[Context.World.NodeOffsets[srcId] + idx];
                    }
                    // The EdgeRef always runs from the edge's own source to its target, so for an
                    // incoming edge the neighbor is the source.
                    rel = isIncoming
                        ? new EdgeRef(targetId, srcId, localEdgeTypeId, globalEdgeIdx)
                        : new EdgeRef(srcId, targetId, localEdgeTypeId, globalEdgeIdx);
                    if (_relSlot.HasValue)
                        _current[_relSlot.Value] = rel;
                    if (_pathSlot.HasValue)
                    {
                        EntityRef tgt = (EntityRef)_current[_targetSlot]!;
                        // The path holds just the source, the target and the single edge between
                        // them.
                        _current[_pathSlot.Value] = new PathRef(
                            new[] { src, tgt },
                            new[] { rel });
                    }
                }

                return true; // emit extended row
            }

            // Need next input row
            bool hasNext = _inputExhausted || !await _input.MoveNextAsync();
            // True here means no more input. Once _inputExhausted is set, later calls return false
            // without calling the input again.
            if (hasNext)
            {
                _inputExhausted = true;
                return false;
            }

            // The input row is kept without cloning and is read again for every neighbor emitted
            // from it.
            _currentInputRow = _input.Current;
            EntityRef sourceRef = (EntityRef)_currentInputRow[_sourceSlot];

            // Get neighbors and edge types based on direction
            if (_direction == RelationshipDirection.Both)
            {
                // Combine outgoing + incoming neighbors and edge types
                int[] outN = Context.World.GetNeighbors(sourceRef.EntityId).ToArray();
                int[] outT = Context.World.GetEdgeTypes(sourceRef.EntityId).ToArray();
                int[] inN = Context.World.GetIncomingNeighbors(sourceRef.EntityId).ToArray();
                int[] inT = Context.World.GetIncomingEdgeTypes(sourceRef.EntityId).ToArray();
                _neighbors = new int[outN.Length + inN.Length];
                _edgeTypes = new int[outT.Length + inT.Length];
                Array.Copy(outN, _neighbors, outN.Length);
                Array.Copy(inN, 0, _neighbors, outN.Length, inN.Length);
                Array.Copy(outT, _edgeTypes, outT.Length);
                Array.Copy(inT, 0, _edgeTypes, outT.Length, inT.Length);
                // Everything below this index came from GetNeighbors, and everything at or above
                // it came from GetIncomingNeighbors.
                _outgoingCount = outN.Length;
                _seenEdges = new HashSet<long>();
            }
            else if (_direction == RelationshipDirection.Outgoing)
            {
                ReadOnlySpan<int> neighborsSpan = Context.World.GetNeighbors(sourceRef.EntityId);
                ReadOnlySpan<int> typesSpan = Context.World.GetEdgeTypes(sourceRef.EntityId);
                _neighbors = neighborsSpan.ToArray();
                _edgeTypes = typesSpan.ToArray();
            }
            else // Incoming
            {
                ReadOnlySpan<int> neighborsSpan = Context.World.GetIncomingNeighbors(sourceRef.EntityId);
                ReadOnlySpan<int> typesSpan = Context.World.GetIncomingEdgeTypes(sourceRef.EntityId);
                _neighbors = neighborsSpan.ToArray();
                _edgeTypes = typesSpan.ToArray();
            }
            // The scan restarts at 0. A node with no matching neighbors falls straight back to
            // fetching the next input row.
            _edgeIdx = 0;
        }
    }

    public override Row Current => _current!;

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }
}
