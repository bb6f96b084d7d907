/*
 * Passes its input through after consuming the first _skip rows. The count is kept across calls,
 * so skipping happens only once per Open.
 */
using Selravo.Atlas.QueryEngine.Execution;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Discards the first N rows from the input, then passes through remaining rows.
/// </summary>
public class SkipOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly long _skip;
    private long _skipped;

    public SkipOperator(PhysicalOperator input, long skip)
    {
        _input = input;
        _skip = skip;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        _skipped = 0;
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        // With a skip of 3 and 5 input rows, the first call reads rows 1 to 3 and returns row 4,
        // and later calls pass rows straight through. A skip of zero or less skips nothing.
        while (_skipped < _skip)
        {
            if (!await _input.MoveNextAsync())
                return false;
            _skipped++;
        }

        return await _input.MoveNextAsync();
    }

    public override Row Current => _input.Current;

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }
}
