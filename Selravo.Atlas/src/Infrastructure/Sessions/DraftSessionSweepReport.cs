namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// What one pass of the idle sweeper did.
/// </summary>
public sealed record DraftSessionSweepReport(int SessionsDiscarded, int WorktreesReclaimed)
{
    /// <summary>
    /// True when the pass found nothing idle — the common case once the fleet has settled.
    /// </summary>
    public bool IsEmpty => SessionsDiscarded == 0 && WorktreesReclaimed == 0;
}
