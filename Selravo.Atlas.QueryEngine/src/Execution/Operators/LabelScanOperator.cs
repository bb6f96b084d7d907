/*
 * Scans all entities under a label, including subclass archetypes. Open finds the archetype for
 * the label and takes its subclass subtree list from the world. MoveNextAsync then walks each
 * archetype's rows in list order, yielding an EntityRef per row. An unknown label yields no rows.
 * Each row's entity id is found by a linear search over all entity locations, so every row costs
 * time proportional to the entity count.
 */
using System.Runtime.CompilerServices;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class LabelScanOperator : PhysicalOperator
{
    private readonly string _label;
    private readonly int _slot;
    private List<Archetype>? _archetypes;
    private int _archetypeIdx;
    private int _entityRowIdx;
    private Row? _current;

    public LabelScanOperator(string label, int slot)
    {
        _label = label;
        _slot = slot;
    }

    protected override void Open()
    {
        Archetype? rootArchetype = Context.World.FindArchetypeByLabel(_label);
        // A null list marks an unknown label, and MoveNextCore then returns false at once.
        _archetypes = rootArchetype != null
            ? Context.World.GetSubclassSubtree(rootArchetype.Id)
            : null;
        _archetypeIdx = 0;
        _entityRowIdx = 0;
        _current = new Row(SlotCount);
    }

    public override ValueTask<bool> MoveNextAsync()
    {
        return ValueTask.FromResult(MoveNextCore());
    }

    private bool MoveNextCore()
    {
        if (_archetypes is null)
            return false;

        // Empty archetypes are stepped over. For example, archetypes A, B and C with counts 2, 0
        // and 1 yield (A,0), (A,1), (C,0).
        while (_archetypeIdx < _archetypes.Count)
        {
            Archetype archetype = _archetypes[_archetypeIdx];
            if (_entityRowIdx < archetype.Count)
            {
                // The lookup uses the row index before it is incremented, so the EntityRef and the
                // entity id refer to the same row.
                int entityId = FindEntityId(archetype.Id, _entityRowIdx);
                _current![_slot] = new EntityRef(entityId, archetype.Id, _entityRowIdx);
                _entityRowIdx++;
                return true;
            }

            _archetypeIdx++;
            _entityRowIdx = 0;
        }

        return false;
    }

    public override Row Current => _current!;

    private int FindEntityId(int archetypeId, int row)
    {
        ReadOnlySpan<EntityLocation> locations = Context.World.EntityLocations;
        for (int i = 0; i < locations.Length; i++)
        {
            if (locations[i].ArchetypeId == archetypeId && locations[i].Row == row)
                return i;
        }

        // Reached only if no entity location points at this archetype and row.
        throw new InvalidOperationException($"No entity found for archetype {archetypeId}, row {row}");
    }
}
