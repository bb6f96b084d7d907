/*
 * Gives optional-match behavior per input row. For each input row it builds an inner operator
 * through the factory, initialises it with the same context and width, and emits all of that
 * operator's rows. If the inner operator produces none, one row is emitted instead, holding the
 * input values with the optional slots set to null. Each inner operator is disposed once it runs
 * dry, and the next input row is pulled on the following iteration.
 */
using System.Runtime.CompilerServices;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class OptionalOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly Func<Row, PhysicalOperator> _innerFactory;
    private readonly int[] _optionalSlots;
    private PhysicalOperator? _currentInner;
    private Row? _currentInputRow;
    private bool _innerProducedRows;
    private Row? _current;

    public OptionalOperator(PhysicalOperator input, Func<Row, PhysicalOperator> innerFactory, int[] optionalSlots)
    {
        _input = input;
        _innerFactory = innerFactory;
        _optionalSlots = optionalSlots;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        _currentInner = null;
        _currentInputRow = null;
        _innerProducedRows = false;
        _current = new Row(SlotCount);
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (true)
        {
            if (_currentInner is not null)
            {
                if (await _currentInner.MoveNextAsync())
                {
                    _innerProducedRows = true;
                    // Current then exposes the inner operator's own Row.
                    _current = _currentInner.Current;
                    return true;
                }

                _currentInner.Dispose();
                _currentInner = null;

                // The flag is reset for each input row, so the null row appears only when this
                // input row's inner operator produced nothing. On the next call _currentInner is
                // null and the next input row is fetched.
                if (!_innerProducedRows)
                {
                    EmitNullRow();
                    return true;
                }
            }

            if (!await _input.MoveNextAsync())
                return false;

            _currentInputRow = _input.Current;
            _innerProducedRows = false;
            // The factory receives the current input row, so the inner plan can be bound to that
            // row's values.
            _currentInner = _innerFactory(_currentInputRow);
            _currentInner.Init(Context, SlotCount);
        }
    }

    private void EmitNullRow()
    {
        // Copy input row
        for (int i = 0; i < _currentInputRow!.SlotCount && i < _current!.SlotCount; i++)
            _current[i] = _currentInputRow[i];

        // Set optional slots to null
        foreach (int slot in _optionalSlots)
            _current[slot] = null;
    }

    public override Row Current => _current!;

    public override void Dispose()
    {
        // An inner operator still mid-iteration when this operator is disposed is disposed as
        // well.
        _currentInner?.Dispose();
        _input.Dispose();
        base.Dispose();
    }
}
