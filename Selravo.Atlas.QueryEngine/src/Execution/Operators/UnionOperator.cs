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
            // Keys are built from tagged, length-prefixed text; lists and paths are expanded element by element.
            AppendValue(sb, row[i]);
        }
        return sb.ToString();
    }

    private static void AppendValue(System.Text.StringBuilder sb, object? value)
    {
        if (value is null) { sb.Append('N'); return; }
        if (value is string s) { sb.Append('S').Append(s.Length).Append(':').Append(s); return; }
        if (value is PathRef path) { sb.Append('P'); AppendValue(sb, path.Nodes); AppendValue(sb, path.Relationships); return; }
        if (value is System.Collections.IEnumerable items)
        {
            sb.Append('L').Append(value.GetType().FullName).Append('[');
            foreach (var item in items) { AppendValue(sb, item); sb.Append(','); }
            sb.Append(']');
            return;
        }
        // Scalars take CypherValues' key, so equal numbers such as 1.50m and 1.5m give one key.
        var text = CypherValues.ToKeyString(value);
        sb.Append('V').Append(text.Length).Append(':').Append(text);
    }

    public override void Dispose()
    {
        _inner.Dispose();
        base.Dispose();
    }
}
