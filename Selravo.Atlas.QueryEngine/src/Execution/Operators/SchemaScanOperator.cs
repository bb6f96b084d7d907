using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Scans abstract schema by label — yields one row per matching archetype (including subclasses).
/// Binds an ArchetypeRef to the result slot instead of entity data.
/// </summary>
public class SchemaScanOperator : PhysicalOperator
{
    private readonly string _label;
    private readonly int _slot;
    private List<Archetype>? _archetypes;
    private int _archetypeIdx;
    private Row _current = null!;

    public SchemaScanOperator(string label, int slot)
    {
        _label = label;
        _slot = slot;
    }

    protected override void Open()
    {
        var archetype = Context.World.FindArchetypeByLabel(_label);
        // An unknown label yields an empty list, so the scan produces no rows rather than failing.
        _archetypes = archetype is null
            ? []
            : Context.World.GetSubclassSubtree(archetype.Id);
        _archetypeIdx = 0;
        _current = new Row(SlotCount);
    }

    public override ValueTask<bool> MoveNextAsync() => ValueTask.FromResult(MoveNextCore());

    private bool MoveNextCore()
    {
        if (_archetypes is null || _archetypeIdx >= _archetypes.Count)
            return false;

        var arch = _archetypes[_archetypeIdx++];
        // Only the result slot is written; other slots keep whatever an earlier row left in the
        // shared Row.
        _current[_slot] = new ArchetypeRef(arch.Id);
        return true;
    }

    public override Row Current => _current;
}
