using Selravo.Atlas.QueryEngine.Execution;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Concatenates and deduplicates rows from N branch pipelines.
/// Deduplication is based on the shared Cypher key of all slot values.
/// </summary>
public class UnionOperator : PhysicalOperator
{
    private readonly UnionAllOperator _inner;
    private HashSet<string>? _seen;

    public UnionOperator(UnionAllOperator inner)
    {
        _inner = inner;
    }

    protected override void Open()
    {
        _inner.Init(Context, SlotCount);
        // The seen set lives for the whole run and grows with every distinct row.
        _seen = new HashSet<string>();
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (await _inner.MoveNextAsync())
        {
            var key = BuildKey(_inner.Current);
            // The first occurrence wins, so branch order decides which duplicate is kept.
            if (_seen!.Add(key))
                return true;
        }
        return false;
    }

    public override Row Current => _inner.Current;

    private static string BuildKey(Row row)
    {
        object?[] values = new object?[row.SlotCount];
        for (var i = 0; i < values.Length; i++)
            values[i] = row[i];
        // The shared Cypher value keys, as DISTINCT uses: equal numbers such as 1.50m and 1.5m, and
        // equal paths, give one key.
        return CypherValues.ToCompositeKey(values);
    }

    public override void Dispose()
    {
        _inner.Dispose();
        base.Dispose();
    }
}
