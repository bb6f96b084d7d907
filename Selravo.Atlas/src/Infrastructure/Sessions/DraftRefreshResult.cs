namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// Outcome of refreshing a draft against the current target tip. The merge race
/// is fully wrapped here so the caller has one return point — no exception
/// handling required at the call site (real-time system rule).
/// </summary>
/// <param name="Status">Overall refresh outcome.</param>
/// <param name="TargetBranch">The target branch tip the draft now reflects.</param>
/// <param name="ConflictFiles">Conflicted repository paths when <see cref="DraftRefreshStatus.Conflicted"/>.</param>
public sealed record DraftRefreshResult(
    DraftRefreshStatus Status,
    string TargetBranch,
    IReadOnlyList<string> ConflictFiles)
{
    /// <summary>
    /// The draft took in new target commits; no conflicts are recorded.
    /// </summary>
    public static DraftRefreshResult Refreshed(string targetBranch) =>
        new(DraftRefreshStatus.Refreshed, targetBranch, Array.Empty<string>());

    /// <summary>
    /// The draft already contained the target tip, so nothing was merged.
    /// </summary>
    public static DraftRefreshResult AlreadyCurrent(string targetBranch) =>
        new(DraftRefreshStatus.AlreadyCurrent, targetBranch, Array.Empty<string>());

    /// <summary>
    /// A null conflict list becomes an empty array, so ConflictFiles is never null on any factory
    /// path.
    /// </summary>
    public static DraftRefreshResult Conflicted(string targetBranch, IReadOnlyList<string> conflictFiles) =>
        new(DraftRefreshStatus.Conflicted, targetBranch, conflictFiles ?? Array.Empty<string>());
}
