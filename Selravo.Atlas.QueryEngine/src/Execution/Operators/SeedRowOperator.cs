namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Emits a pre-populated Row exactly once, as the terminal step of a correlated
/// <see cref="SubqueryOperator"/>'s per-row inner pipeline. The seed carries the
/// current outer row plus the exported bindings; the rest of the inner plan
/// consumes the seed as if it were the output of a scan.
/// </summary>
public sealed class SeedRowOperator : PhysicalOperator
{
    /// <summary>
    /// The seed row is returned as Current by reference, not copied, so downstream writes change
    /// the caller's row.
    /// </summary>
    private Row _seed;
    private bool _consumed;

    public SeedRowOperator(Row seed)
    {
        _seed = seed;
    }

    /// <summary>Replaces the seed row and makes it available to be emitted again.</summary>
    public void SetSeed(Row seed)
    {
        _seed = seed;
        _consumed = false;
    }

    protected override void Open()
    {
        // Open re-arms the seed so a re-initialised pipeline emits it again; after one emission
        // MoveNextAsync returns false until SetSeed or Open.
        _consumed = false;
    }

    public override ValueTask<bool> MoveNextAsync()
    {
        if (_consumed)
            return ValueTask.FromResult(false);
        _consumed = true;
        return ValueTask.FromResult(true);
    }

    public override Row Current => _seed;
}
