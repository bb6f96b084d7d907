/*
 * Leaf scan that yields one row per entity id, from 0 up to World.EntityCount - 1, placing an
 * EntityRef with that entity's archetype and row in the given slot. The same Row instance is
 * overwritten on every advance, so a consumer that keeps rows must copy them.
 */
using System.Runtime.CompilerServices;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class AllNodesScanOperator : PhysicalOperator
{
    private readonly int _slot;
    private int _entityId;
    private Row? _current;

    public AllNodesScanOperator(int slot)
    {
        _slot = slot;
    }

    protected override void Open()
    {
        _entityId = 0;
        _current = new Row(SlotCount);
    }

    public override ValueTask<bool> MoveNextAsync()
    {
        return ValueTask.FromResult(MoveNextCore());
    }

    private bool MoveNextCore()
    {
        // EntityCount is read on every call, so the bound is checked against the world's count at
        // that moment.
        if (_entityId >= Context.World.EntityCount)
            return false;

        Selravo.Atlas.Shared.Model.EntityLocation loc = Context.World.GetLocation(_entityId);
        _current![_slot] = new EntityRef(_entityId, loc.ArchetypeId, loc.Row);
        _entityId++;

        return true;
    }

    public override Row Current => _current!;
}
