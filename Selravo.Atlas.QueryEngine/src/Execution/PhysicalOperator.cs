/*
 * Pull-based operator contract: Init stores the execution context and row width, then Open runs.
 * After that, callers loop on MoveNextAsync and read Current, and each row is a fixed-size array
 * of slots.
 */
using System.Threading.Tasks;

namespace Selravo.Atlas.QueryEngine.Execution;

public abstract class PhysicalOperator : IAsyncDisposable, IDisposable
{
    protected ExecutionContext Context { get; private set; }
    protected int SlotCount { get; private set; }

    public void Init(ExecutionContext context, int slotCount)
    {
        Context = context;
        SlotCount = slotCount;
        // Open runs last so that an override can already read Context and SlotCount.
        Open();
    }

    protected abstract void Open();
    public abstract ValueTask<bool> MoveNextAsync();
    public abstract Row Current { get; }

    public virtual void Dispose() { }

    public virtual ValueTask DisposeAsync()
    {
        // Async disposal calls the synchronous Dispose, so overriding Dispose covers both paths.
        Dispose();
        return ValueTask.CompletedTask;
    }
}

public class Row
{
    private readonly object?[] _slots;

    public Row(int slotCount) => _slots = new object?[slotCount];
    public object? this[int slot] { get => _slots[slot]; set => _slots[slot] = value; }
    public int SlotCount => _slots.Length;

    public Row Clone()
    {
        var r = new Row(_slots.Length);
        // The copy is shallow, so the objects in the slots are shared by both rows.
        Array.Copy(_slots, r._slots, _slots.Length);
        return r;
    }
}

public sealed record EntityRef(int EntityId, int ArchetypeId, int Row);
public sealed record EdgeRef(int SourceId, int TargetId, int TypeId, int EdgeEntityId = -1);
public sealed record ArchetypeRef(int ArchetypeId);
