using Selravo.Atlas.QueryEngine.Execution;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

/// <summary>
/// Concatenates N branch pipelines sequentially. Each branch must produce rows with
/// the same slot layout. All branches are opened once at Open time.
/// </summary>
public class UnionAllOperator : PhysicalOperator
{
    private readonly IReadOnlyList<PhysicalOperator> _branches;
    private int _currentBranch;

    public UnionAllOperator(IReadOnlyList<PhysicalOperator> branches)
    {
        _branches = branches;
    }

    protected override void Open()
    {
        _currentBranch = 0;
        // Every branch is opened up front with the same slot count, even if later branches are
        // never read.
        foreach (var branch in _branches)
            branch.Init(Context, SlotCount);
    }

    public override async ValueTask<bool> MoveNextAsync()
    {
        while (_currentBranch < _branches.Count)
        {
            if (await _branches[_currentBranch].MoveNextAsync())
                return true;
            _currentBranch++;
        }
        return false;
    }

    /// <summary>
    /// Valid only after MoveNextAsync returned true; it reads the branch that produced the row.
    /// </summary>
    public override Row Current => _branches[_currentBranch].Current;

    public override void Dispose()
    {
        foreach (var branch in _branches)
            branch.Dispose();
        base.Dispose();
    }
}
