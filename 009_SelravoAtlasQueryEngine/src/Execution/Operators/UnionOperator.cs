using Selravo.Atlas.QueryEngine.Execution;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Concatenates and deduplicates rows from N branch pipelines.
/// Deduplication is based on the string representation of all slot values.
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
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < row.SlotCount; i++)
        {
            if (i > 0) sb.Append('|');
            // Keys depend on ToString, so values with equal text are merged. A null and the
            // literal text "<null>" also collide, as do values containing '|'.
            sb.Append(row[i]?.ToString() ?? "<null>");
        }
        return sb.ToString();
    }

    public override void Dispose()
    {
        _inner.Dispose();
        base.Dispose();
    }
}
