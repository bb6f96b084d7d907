/*
 * Passes through at most _limit input rows, with Current taken directly from the input.
 */
using System.Runtime.CompilerServices;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class LimitOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly long _limit;
    private long _emitted;

    public LimitOperator(PhysicalOperator input, long limit)
    {
        _input = input;
        _limit = limit;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        _emitted = 0;
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        // The count is checked before pulling, so the input is never advanced past the limit. A
        // limit of 0 or less returns no rows and never calls the input.
        if (_emitted >= _limit)
            return false;

        if (!await _input.MoveNextAsync())
            return false;

        _emitted++;
        return true;
    }

    public override Row Current => _input.Current;

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }
}
