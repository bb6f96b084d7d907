/*
 * Turns each input row into a new row holding one value per projection function, evaluated in list
 * order against that input row and the shared execution context. The child is initialized in Open,
 * which has to run before any MoveNextAsync call.
 */
using Selravo.Atlas.QueryEngine.Execution;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Evaluates a list of projection expressions over each incoming row and produces a new row
/// with one value per projection.
/// </summary>
public class ProjectOperator : PhysicalOperator
{
    private readonly PhysicalOperator _input;
    private readonly IReadOnlyList<Func<Row, ExecutionContext, ValueTask<object?>>> _projections;
    private Row _current = null!;

    public ProjectOperator(
        PhysicalOperator input,
        IReadOnlyList<Func<Row, ExecutionContext, ValueTask<object?>>> projections)
    {
        _input = input;
        _projections = projections;
    }

    protected override void Open()
    {
        _input.Init(Context, SlotCount);
        // The output row is sized by the projection count rather than SlotCount. The same instance
        // is overwritten on every call, so a caller that keeps a row must copy it.
        _current = new Row(_projections.Count);
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        if (!await _input.MoveNextAsync())
            return false;

        var inputRow = _input.Current;
        for (var i = 0; i < _projections.Count; i++)
            _current[i] = await _projections[i](inputRow, Context);

        return true;
    }

    public override Row Current => _current;

    public override void Dispose()
    {
        _input.Dispose();
        base.Dispose();
    }
}
