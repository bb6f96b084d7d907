/*
 * Streams input rows, letting a row through only if its composite key, built from the key
 * extractors, has not been seen since Open. Current is the input's own current row, so the first
 * row for each key wins and input order is kept. The seen-key set grows with the number of
 * distinct keys and is replaced on each Open.
 */
using System.Runtime.CompilerServices;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class DistinctOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly IReadOnlyList<Func<Row, ExecutionContext, ValueTask<object?>>> _keyExtractors;
    private HashSet<string>? _seen;

    public DistinctOperator(
        PhysicalOperator input,
        IReadOnlyList<Func<Row, ExecutionContext, ValueTask<object?>>> keyExtractors)
    {
        _input = input;
        _keyExtractors = keyExtractors;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        _seen = new HashSet<string>();
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (await _input.MoveNextAsync())
        {
            Row row = _input.Current;
            string key = await BuildKeyAsync(row);
            // HashSet.Add returns false for a key already present, so duplicates fall through and
            // the loop pulls the next input row.
            if (_seen!.Add(key))
                return true;
        }

        return false;
    }

    public override Row Current => _input.Current;

    private async ValueTask<string> BuildKeyAsync(Row row)
    {
        object?[] keys = new object?[_keyExtractors.Count];
        for (int i = 0; i < _keyExtractors.Count; i++)
        {
            keys[i] = await _keyExtractors[i](row, Context);
        }

        // Rows match when their key values give the same composite string, the same rule
        // AggregationOperator uses for grouping.
        return CypherValues.ToCompositeKey(keys);
    }

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }
}
