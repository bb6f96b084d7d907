namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Cross-joins an outer row stream with a correlated inner plan. For each outer row,
/// builds a fresh inner pipeline via the inner factory, initializes it with
/// <see cref="PhysicalOperator.Init"/>, and drains all rows. Each inner row emits
/// <c>[outer_slots..., inner_exports...]</c> into the parent's Row buffer.
///
/// Dispose closes the currently open inner. Exhausted inners are disposed before
/// the next outer row is pulled.
/// </summary>
public sealed class SubqueryOperator : PhysicalOperator
{
    private readonly PhysicalOperator _outer;
    private readonly Func<Row, PhysicalOperator> _innerFactory;
    private readonly int[] _outerExportSlots;
    private readonly int _exportCount;
    private readonly int _innerSlotCount;

    private Row _current = null!;
    private Row? _bufferedOuterRow;
    private PhysicalOperator? _currentInner;

    public SubqueryOperator(
        PhysicalOperator outer,
        Func<Row, PhysicalOperator> innerFactory,
        int[] outerExportSlots,
        int exportCount,
        int innerSlotCount)
    {
        _outer = outer;
        _innerFactory = innerFactory;
        _outerExportSlots = outerExportSlots;
        _exportCount = exportCount;
        _innerSlotCount = innerSlotCount;
    }

    protected override void Open()
    {
        _outer.Init(Context, SlotCount);
        _current = new Row(SlotCount);
        _bufferedOuterRow = null;
        _currentInner = null;
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (true)
        {
            // Drain the current inner before advancing the outer.
            if (_currentInner is not null)
            {
                if (await _currentInner.MoveNextAsync())
                {
                    // Copy outer slots into the parent row.
                    for (var i = 0; i < _bufferedOuterRow!.SlotCount && i < _current.SlotCount; i++)
                        _current[i] = _bufferedOuterRow[i];

                    // Overlay the inner's exported values at their outer slot indices.
                    var innerRow = _currentInner.Current;
                    for (var i = 0; i < _exportCount; i++)
                        _current[_outerExportSlots[i]] = innerRow[i];

                    return true;
                }

                // Inner exhausted: dispose it before advancing the outer.
                await _currentInner.DisposeAsync();
                _currentInner = null;
                _bufferedOuterRow = null;
            }

            // Pull the next outer row and open a fresh inner.
            if (!await _outer.MoveNextAsync())
                return false;

            // The outer row is cloned because the outer reuses its Row while the inner and the
            // copies in later calls still read this one.
            _bufferedOuterRow = _outer.Current.Clone();
            _currentInner = _innerFactory(_bufferedOuterRow);
            // The inner uses its own slot count, which can differ from this operator's SlotCount.
            _currentInner.Init(Context, _innerSlotCount);
        }
    }

    public override Row Current => _current;

    public override void Dispose()
    {
        // Only the open inner is disposed here; exhausted inners were already disposed and
        // cleared.
        _currentInner?.Dispose();
        _outer.Dispose();
        base.Dispose();
    }

    public override async ValueTask DisposeAsync()
    {
        if (_currentInner is not null)
            await _currentInner.DisposeAsync();
        await _outer.DisposeAsync();
        await base.DisposeAsync();
    }
}
