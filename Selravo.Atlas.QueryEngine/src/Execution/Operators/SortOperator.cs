using Selravo.Atlas.QueryEngine.Execution;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Blocking operator that materializes all input rows, sorts them by one or more keys,
/// and then emits them in order.
/// </summary>
public class SortOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    // Each entry: (keyFn, ascending)
    private readonly IReadOnlyList<(Func<Row, ExecutionContext, ValueTask<object?>> KeyFn, bool Ascending)> _sortKeys;

    private List<Row> _buffer = [];
    private int _index;
    private bool _sorted;

    public SortOperator(
        PhysicalOperator input,
        IReadOnlyList<(Func<Row, ExecutionContext, ValueTask<object?>> KeyFn, bool Ascending)> sortKeys)
    {
        _input = input;
        _sortKeys = sortKeys;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        _buffer = [];
        _index = 0;
        _sorted = false;
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        if (!_sorted)
        {
            // Drain entire input into Clone() snapshots.
            var rawBuffer = new List<Row>();
            while (await _input.MoveNextAsync())
                rawBuffer.Add(_input.Current.Clone());

            // Pre-compute sort keys once per row, then sort the (Row, Keys) pairs
            // so the comparator never has to evaluate the key expressions.
            var withKeys = new List<(Row Row, object?[] Keys)>(rawBuffer.Count);
            foreach (var row in rawBuffer)
            {
                var keys = new object?[_sortKeys.Count];
                for (var k = 0; k < _sortKeys.Count; k++)
                    keys[k] = await _sortKeys[k].KeyFn(row, Context);
                withKeys.Add((row, keys));
            }

            // List.Sort is not stable, so rows whose keys are all equal may come out in any order.
            withKeys.Sort((a, b) =>
            {
                for (var k = 0; k < _sortKeys.Count; k++)
                {
                    var cmp = CompareValues(a.Keys[k], b.Keys[k]);
                    if (cmp != 0)
                        return _sortKeys[k].Ascending ? cmp : -cmp;
                }
                return 0;
            });

            _buffer = withKeys.Select(x => x.Row).ToList();
            _sorted = true;
        }

        if (_buffer is null || _index >= _buffer.Count)
            return false;
        _index++;
        return true;
    }

    /// <summary>
    /// Valid only after MoveNextAsync returned true; _index is one past the emitted row.
    /// </summary>
    public override Row Current => _buffer[_index - 1];

    private static int CompareValues(object? a, object? b)
    {
        if (a is null && b is null) return 0;
        // Null sorts before any value in ascending order and after it in descending order.
        if (a is null) return -1;
        if (b is null) return 1;

        // Numbers of different types, for example an int and a double, compare as doubles.
        if (a.GetType() != b.GetType() && ComparisonHelper.IsNumeric(a) && ComparisonHelper.IsNumeric(b))
            return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));

        if (a is IComparable ca)
            return ca.CompareTo(b);

        // Non-comparable values count as equal. CompareTo on other mismatched types may throw.
        return 0;
    }

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }
}
