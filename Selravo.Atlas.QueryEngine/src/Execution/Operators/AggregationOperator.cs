/*
 * Groups the input rows and computes aggregates per group, emitting one row per group. On the
 * first MoveNextAsync call it drains the whole input, evaluates the group key extractors on each
 * row, and uses a composite key string to find or create that group's aggregator instances. It
 * then feeds each aggregate's input value to the group's aggregators. Groups come out in the order
 * they were first seen, and each output row holds the group key values followed by the aggregate
 * results. Open, reached through Init, must run first and resets all iteration state.
 */
using System.Runtime.CompilerServices;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class AggregationOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly IReadOnlyList<Func<Row, ExecutionContext, ValueTask<object?>>> _groupKeyExtractors;
    /// <summary>
    /// Each entry pairs a prototype aggregator, used only through CreateNew, with the function that
    /// yields the value it accumulates from a row.
    /// </summary>
    private readonly IReadOnlyList<(IAggregator Aggregator, Func<Row, ExecutionContext, ValueTask<object?>>)> _aggregators;
    private List<(object?[] GroupKeys, IAggregator[] Aggregators)>? _groups;
    private int _index;
    private bool _accumulated;

    public AggregationOperator(
        PhysicalOperator input,
        IReadOnlyList<Func<Row, ExecutionContext, ValueTask<object?>>> groupKeyExtractors,
        IReadOnlyList<(IAggregator Aggregator, Func<Row, ExecutionContext, ValueTask<object?>>)> aggregators)
    {
        _input = input;
        _groupKeyExtractors = groupKeyExtractors;
        _aggregators = aggregators;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        _index = 0;
        _accumulated = false;
        _groups = null;
    }

    private async ValueTask AccumulateAsync()
    {
        // groupMap finds a group by its key string, and orderedGroups keeps first-seen order for
        // output, so output order does not depend on dictionary enumeration.
        Dictionary<string, (object?[] GroupKeys, IAggregator[] Aggregators)> groupMap = new();
        List<(object?[] GroupKeys, IAggregator[] Aggregators)> orderedGroups = [];

        while (await _input.MoveNextAsync())
        {
            Row row = _input.Current;

            object?[] keys = new object?[_groupKeyExtractors.Count];
            for (int i = 0; i < _groupKeyExtractors.Count; i++)
            {
                keys[i] = await _groupKeyExtractors[i](row, Context);
            }

            // Rows share a group when their key values give the same CypherValues composite
            // string, not by object equality.
            string groupKeyString = BuildKeyString(keys);

            if (!groupMap.TryGetValue(groupKeyString, out (object?[] GroupKeys, IAggregator[] Aggregators) group))
            {
                IAggregator[] aggs = new IAggregator[_aggregators.Count];
                for (int i = 0; i < _aggregators.Count; i++)
                {
                    aggs[i] = _aggregators[i].Aggregator.CreateNew();
                    aggs[i].Init();
                }
                // The stored key values come from the first row of the group and are what the
                // output rows show.
                group = (keys, aggs);
                groupMap[groupKeyString] = group;
                orderedGroups.Add(group);
            }

            for (int i = 0; i < _aggregators.Count; i++)
            {
                object? val = await _aggregators[i].Item2(row, Context);
                // group is a value-tuple copy, but its Aggregators field is the same array stored
                // in groupMap and orderedGroups, so accumulating here updates the shared group.
                group.Aggregators[i].Accumulate(val);
            }
        }

        _groups = orderedGroups;

        // No input rows and no grouping keys: return a single row of initial aggregate results
        if (_groups.Count == 0 && _groupKeyExtractors.Count == 0)
        {
            IAggregator[] aggs = new IAggregator[_aggregators.Count];
            for (int i = 0; i < _aggregators.Count; i++)
            {
                aggs[i] = _aggregators[i].Aggregator.CreateNew();
                aggs[i].Init();
            }
            // The empty key array makes this row consist of aggregate results only. For example, a
            // count over zero input rows still returns one row holding that aggregator's initial
            // Result.
            _groups.Add(([], aggs));
        }
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        if (!_accumulated)
        {
            await AccumulateAsync();
            _accumulated = true;
        }

        if (_groups == null || _index >= _groups.Count)
            return false;

        // _index is one past the group being exposed: after the first true it is 1, and Current
        // reads group 0.
        _index++;
        return true;
    }

    public override Row Current
    {
        get
        {
            (object?[] groupKeys, IAggregator[] aggs) = _groups![_index - 1];
            int count = groupKeys.Length + aggs.Length;
            // A new Row is built on each read, sized keys plus aggregates rather than SlotCount.
            // For example, 2 keys and 1 aggregate give slots 0–1 for the keys and slot 2 for the
            // result.
            Row row = new(count);
            for (int i = 0; i < groupKeys.Length; i++)
                row[i] = groupKeys[i];
            for (int i = 0; i < aggs.Length; i++)
                row[groupKeys.Length + i] = aggs[i].Result;
            return row;
        }
    }

    private static string BuildKeyString(object?[] keys)
    {
        return CypherValues.ToCompositeKey(keys);
    }

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }
}
