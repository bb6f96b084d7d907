/*
 * Cartesian product of two inputs that share the same slot layout. On the first call the left
 * input is drained into cloned rows. Then, for each right row, every left row is paired with it,
 * so output order is right-major. Each output row is the left row overlaid with the right row's
 * non-null slots, written into one reused buffer.
 */
using System.Runtime.CompilerServices;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class NestedLoopJoinOperator : PhysicalOperator
{
    private readonly PhysicalOperator _left;
    private readonly PhysicalOperator _right;
    private List<Row>? _leftRows;
    private int _leftIdx;
    private Row? _currentRightRow;
    private bool _rightExhausted;
    private Row? _current;

    public NestedLoopJoinOperator(PhysicalOperator left, PhysicalOperator right)
    {
        _left = left;
        _right = right;
    }

    protected override void Open()
    {
        _left.Init(Context, SlotCount);
        _right.Init(Context, SlotCount);
        _leftRows = null;
        _leftIdx = 0;
        _rightExhausted = false;
        _currentRightRow = null;
        _current = new Row(SlotCount);
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        // Materialize left rows on first call
        if (_leftRows is null)
        {
            _leftRows = new List<Row>();
            while (await _left.MoveNextAsync())
            {
                // Rows are cloned because scan operators such as AllNodesScanOperator overwrite a
                // single Row on each advance.
                _leftRows.Add(_left.Current.Clone());
            }
        }

        // An empty left side yields no rows, and the right input is never pulled.
        if (_leftRows.Count == 0)
            return false;

        while (true)
        {
            // If we have a current right row and haven't exhausted left rows, emit next pair
            if (_currentRightRow is not null && _leftIdx < _leftRows.Count)
            {
                Row leftRow = _leftRows[_leftIdx];
                _leftIdx++;

                // Copy left row
                for (int i = 0; i < leftRow.SlotCount && i < _current!.SlotCount; i++)
                    _current[i] = leftRow[i];

                // Overlay right row — only copy non-null (populated) slots
                for (int i = 0; i < _currentRightRow.SlotCount && i < _current!.SlotCount; i++)
                {
                    // Null right slots count as unset, so the left value stays, while a non-null
                    // right value wins. For example, left [a, null] and right [null, b] give [a,
                    // b].
                    object? val = _currentRightRow[i];
                    if (val is not null)
                        _current[i] = val;
                }

                return true;
            }

            // Left exhausted for this right row — advance right
            bool hasNext = _rightExhausted || !await _right.MoveNextAsync();
            // True here means the right input is done. After that, later calls return false
            // without calling it again.
            if (hasNext)
            {
                _rightExhausted = true;
                return false;
            }

            // The right row is not cloned; it is used only until the right input advances.
            _currentRightRow = _right.Current;
            _leftIdx = 0; // rewind left for cartesian product
        }
    }

    public override Row Current => _current!;

    public override void Dispose()
    {
        _left.Dispose();
        _right.Dispose();
        base.Dispose();
    }
}
