/*
 * Two operators that each yield one row per opening and then report the end: one yields a blank
 * row sized to SlotCount, the other a row given at construction.
 */
using Selravo.Atlas.QueryEngine.Execution;

namespace Selravo.Atlas.QueryEngine.Planning;

internal class SingleRowSourceOperator : PhysicalOperator
{
    private bool _consumed;
    /// <summary>
    /// Clearing the flag lets a reopened operator yield its row again.
    /// </summary>
    protected override void Open() { _consumed = false; }
    public override System.Threading.Tasks.ValueTask<bool> MoveNextAsync()
    {
        // After the first call, each later call reports end of input.
        if (_consumed) return System.Threading.Tasks.ValueTask.FromResult(false);
        _consumed = true;
        return System.Threading.Tasks.ValueTask.FromResult(true);
    }
    /// <summary>
    /// Each read builds a new Row, so two reads give different instances.
    /// </summary>
    public override Row Current => new Row(SlotCount);
}

internal class SingleRowOperator : PhysicalOperator
{
    private readonly Row      _row;
    private          bool     _consumed;
    public SingleRowOperator(Row row) { _row = row; }
    protected override void Open() { _consumed = false; }
    public override System.Threading.Tasks.ValueTask<bool> MoveNextAsync()
    {
        if (_consumed) return System.Threading.Tasks.ValueTask.FromResult(false);
        _consumed = true;
        return System.Threading.Tasks.ValueTask.FromResult(true);
    }
    /// <summary>
    /// The same instance is returned on every read and every reopening.
    /// </summary>
    public override Row Current => _row;
}
