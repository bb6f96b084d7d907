/*
 * Leaf that yields at most one row: it looks up the entity for a URI in World.UriToEntityIndex and
 * places its EntityRef in the slot. _consumed is set before the lookup, so a URI that is not found
 * and any call after the first both return false until Open resets it.
 */
using System.Runtime.CompilerServices;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class IndexSeekOperator : PhysicalOperator
{
    private readonly string _uri;
    private readonly int _slot;
    private bool _consumed;
    private Row? _current;

    public IndexSeekOperator(string uri, int slot)
    {
        _uri = uri;
        _slot = slot;
    }

    protected override void Open()
    {
        _consumed = false;
        _current = new Row(SlotCount);
    }

    public override ValueTask<bool> MoveNextAsync()
    {
        return ValueTask.FromResult(MoveNextCore());
    }

    private bool MoveNextCore()
    {
        if (_consumed)
            return false;

        _consumed = true;

        if (!Context.World.UriToEntityIndex.TryGetValue(_uri, out int entityId))
            return false;

        Selravo.Atlas.Shared.Model.EntityLocation loc = Context.World.GetLocation(entityId);
        _current![_slot] = new EntityRef(entityId, loc.ArchetypeId, loc.Row);
        return true;
    }

    public override Row Current => _current!;
}
