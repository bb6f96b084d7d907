using System.Collections;
using Selravo.Atlas.QueryEngine.Execution;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Expands a list expression into individual rows. Each element in the list produces one output row.
/// </summary>
public class UnwindOperator : PhysicalOperator
{
    private readonly PhysicalOperator? _input;
    private readonly Func<Row, ExecutionContext, ValueTask<object?>> _listExpr;
    private readonly int _variableSlot;
    private IEnumerator<object?>? _currentElements;
    private Row? _currentInputRow;
    private bool _inputExhausted;
    private Row _current = null!;
    // Leading UNWIND (`_input == null`) runs the body once against an empty
    // synthetic input row. Flag marks whether that single pass has been consumed.
    private bool _leadingConsumed;

    public UnwindOperator(
        PhysicalOperator? input,
        Func<Row, ExecutionContext, ValueTask<object?>> listExpr,
        int variableSlot)
    {
        _input = input;
        _listExpr = listExpr;
        _variableSlot = variableSlot;
    }

    protected override void Open()
    {
        _input?.Init(Context, SlotCount);
        _currentElements = null;
        _currentInputRow = null;
        _inputExhausted = false;
        _leadingConsumed = false;
        _current = new Row(SlotCount);
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (true)
        {
            // Emit next element from the current list
            if (_currentElements is not null && _currentElements.MoveNext())
            {
                // Copy input row values
                if (_currentInputRow is not null)
                {
                    // Input values are copied for every element because _current is shared and
                    // overwritten.
                    for (var i = 0; i < _currentInputRow.SlotCount && i < _current.SlotCount; i++)
                        _current[i] = _currentInputRow[i];
                }

                _current[_variableSlot] = _currentElements.Current;
                return true;
            }

            _currentElements?.Dispose();
            _currentElements = null;

            // Pull next input row or evaluate list expression directly
            if (_input is null)
            {
                // Leading-UNWIND path (executed once): evaluate the list against
                // an empty synthetic input row and drain it via _currentElements.
                if (_leadingConsumed)
                    return false;
                _leadingConsumed = true;
                // The synthetic row is all empty slots, so the list expression can only use
                // constants or parameters.
                _currentInputRow = new Row(SlotCount);
            }
            else
            {
                if (_inputExhausted || !await _input.MoveNextAsync())
                {
                    _inputExhausted = true;
                    return false;
                }
                // The input row is cloned because the input may overwrite it while elements of its
                // list are still being emitted.
                _currentInputRow = _input.Current.Clone();
            }
            var listValue = await _listExpr(_currentInputRow, Context);
            _currentElements = EvaluateList(listValue);
        }
    }

    public override Row Current => _current;

    public override void Dispose()
    {
        _currentElements?.Dispose();
        _input?.Dispose();
        base.Dispose();
    }

    private static IEnumerator<object?> EvaluateList(object? value)
    {
        // A null list produces no rows for that input row, and the loop moves on to the next one.
        if (value is null)
            return Enumerable.Empty<object?>().GetEnumerator();

        // Strings are treated as scalars, not as sequences of characters.
        if (value is IEnumerable enumerable and not string)
            return enumerable.Cast<object?>().GetEnumerator();

        // Non-collection value — single-element list
        return new[] { value }.AsEnumerable().GetEnumerator();
    }
}
