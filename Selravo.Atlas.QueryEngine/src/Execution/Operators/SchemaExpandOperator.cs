/*
 * For each input row whose source slot holds an ArchetypeRef, walks the world's archetype schema
 * graph and emits one row per neighboring archetype. Each emitted row copies the input slots,
 * binds the neighbor to the target slot and can also bind an EdgeRef. MoveNextAsync alternates
 * between two steps: it drains a buffer of neighbor ids and matching edge type ids fetched for the
 * current input row, and it pulls the next input row once that buffer is empty. Edges whose type
 * is not in the optional type set are skipped.
 */
using Selravo.Atlas.QueryEngine.Ast;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Expands schema-level relationships from a bound ArchetypeRef.
/// Reads from the archetype schema graph of the world.
/// Emits one row per schema edge, with the target slot bound to ArchetypeRef
/// and the optional relationship slot bound to an EdgeRef.
/// </summary>
public class SchemaExpandOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly int _sourceSlot;
    private readonly int _targetSlot;
    private readonly int? _relSlot;
    /// <summary>
    /// Null means no type filter; otherwise only edges whose type id is in the set are emitted.
    /// </summary>
    private readonly HashSet<int>? _typeIds;
    private readonly RelationshipDirection _direction;

    private Row? _currentInputRow;
    /// <summary>
    /// _neighbors and _edgeTypes are parallel arrays read together through _edgeIdx, so entry i of
    /// each describes the same schema edge.
    /// </summary>
    private int[] _neighbors = [];
    private int[] _edgeTypes = [];
    private int _edgeIdx;
    private bool _inputExhausted;
    private Row _current = null!;

    public SchemaExpandOperator(
        PhysicalOperator input,
        int sourceSlot,
        int targetSlot,
        int? relSlot,
        HashSet<int>? typeIds,
        RelationshipDirection direction)
    {
        _input = input;
        _sourceSlot = sourceSlot;
        _targetSlot = targetSlot;
        _relSlot = relSlot;
        _typeIds = typeIds;
        _direction = direction;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        _inputExhausted = false;
        _edgeIdx = 0;
        _neighbors = [];
        _edgeTypes = [];
        _current = new Row(SlotCount);
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (true)
        {
            // Emit buffered schema neighbors
            while (_edgeIdx < _neighbors.Length)
            {
                var nArchId = _neighbors[_edgeIdx];
                var typeId = _edgeTypes[_edgeIdx];
                // The index advances before the filter check, so a filtered-out edge is not looked
                // at again.
                _edgeIdx++;

                if (_typeIds is not null && !_typeIds.Contains(typeId))
                    continue;

                // Slots are copied only up to the smaller of the two row sizes, and the same
                // output row is overwritten on every call.
                for (var i = 0; i < _currentInputRow!.SlotCount && i < _current.SlotCount; i++)
                    _current[i] = _currentInputRow[i];

                _current[_targetSlot] = new ArchetypeRef(nArchId);

                if (_relSlot.HasValue)
                {
                    // The source slot must hold an ArchetypeRef, because the cast requires it.
                    var sourceArch = ((ArchetypeRef)_currentInputRow[_sourceSlot]!).ArchetypeId;
                    // For Incoming the neighbor is placed first as the edge source; for the other
                    // directions the source archetype comes first.
                    var edge = _direction == RelationshipDirection.Incoming
                        ? new EdgeRef(nArchId, sourceArch, typeId, -1)
                        : new EdgeRef(sourceArch, nArchId, typeId, -1);
                    _current[_relSlot.Value] = edge;
                }

                return true;
            }

            // Fetch next input row
            if (_inputExhausted || !await _input.MoveNextAsync())
            {
                // The exhausted flag keeps later calls from pulling again from a finished input.
                _inputExhausted = true;
                return false;
            }

            _currentInputRow = _input.Current;
            var sourceRef = (ArchetypeRef)_currentInputRow[_sourceSlot]!;

            if (_direction == RelationshipDirection.Both)
            {
                // Both concatenates the outgoing lists and then the incoming lists, in the same
                // order for neighbors and types, so indexes stay aligned.
                var outNeighbors = Context.World.GetSchemaNeighbors(sourceRef.ArchetypeId).ToArray();
                var outTypes = Context.World.GetSchemaEdgeTypes(sourceRef.ArchetypeId).ToArray();
                var inNeighbors = Context.World.GetSchemaIncomingNeighbors(sourceRef.ArchetypeId).ToArray();
                var inTypes = Context.World.GetSchemaIncomingEdgeTypes(sourceRef.ArchetypeId).ToArray();

                _neighbors = new int[outNeighbors.Length + inNeighbors.Length];
                _edgeTypes = new int[outTypes.Length + inTypes.Length];
                Array.Copy(outNeighbors, 0, _neighbors, 0, outNeighbors.Length);
                Array.Copy(inNeighbors, 0, _neighbors, outNeighbors.Length, inNeighbors.Length);
                Array.Copy(outTypes, 0, _edgeTypes, 0, outTypes.Length);
                Array.Copy(inTypes, 0, _edgeTypes, outTypes.Length, inTypes.Length);
            }
            else if (_direction == RelationshipDirection.Outgoing)
            {
                _neighbors = Context.World.GetSchemaNeighbors(sourceRef.ArchetypeId).ToArray();
                _edgeTypes = Context.World.GetSchemaEdgeTypes(sourceRef.ArchetypeId).ToArray();
            }
            else // Incoming
            {
                _neighbors = Context.World.GetSchemaIncomingNeighbors(sourceRef.ArchetypeId).ToArray();
                _edgeTypes = Context.World.GetSchemaIncomingEdgeTypes(sourceRef.ArchetypeId).ToArray();
            }

            // Resetting the index lets the next pass of the outer loop drain the new buffer. An
            // archetype with no neighbors gives an empty buffer, and the loop goes straight on to
            // the next input row.
            _edgeIdx = 0;
        }
    }

    public override Row Current => _current;

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }
}
