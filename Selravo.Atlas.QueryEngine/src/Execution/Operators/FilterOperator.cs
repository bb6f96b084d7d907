/*
 * Passes through only those input rows for which the async predicate returns true, pulling input
 * rows until one matches or the input ends. Nothing is buffered, because Current is the input's
 * current row itself.
 */
using System.Runtime.CompilerServices;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class FilterOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly Func<Row, ExecutionContext, ValueTask<bool>> _predicate;

    public FilterOperator(PhysicalOperator input, Func<Row, ExecutionContext, ValueTask<bool>> predicate)
    {
        _input = input;
        _predicate = predicate;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (await _input.MoveNextAsync())
        {
            if (await _predicate(_input.Current, Context))
                return true;
        }

        return false;
    }

    public override Row Current => _input.Current;

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }
}
