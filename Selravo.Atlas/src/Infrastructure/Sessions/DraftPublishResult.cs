namespace Selravo.Atlas.Infrastructure.Sessions;

using Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Outcome of a draft publish attempt. The fast-forward race is fully wrapped
/// here so the worker has one return point — no exception handling required at
/// the call site (real-time system rule).
/// </summary>
/// <param name="Status">Overall publish outcome.</param>
/// <param name="TargetBranch">The advanced target branch (empty when nothing was published).</param>
/// <param name="PublishedSha">Commit SHA now at the target branch tip (when published).</param>
/// <param name="Violations">Blocking rule violations when <see cref="DraftPublishStatus.Invalid"/>.</param>
/// <param name="ConflictFiles">Conflicted repository paths when <see cref="DraftPublishStatus.Conflicted"/>.</param>
public sealed record DraftPublishResult(
    DraftPublishStatus Status,
    string TargetBranch,
    string? PublishedSha,
    IReadOnlyList<ValidationViolation> Violations,
    IReadOnlyList<string> ConflictFiles)
{
    /// <summary>
    /// Only this factory sets PublishedSha; every other outcome leaves it null, so a non-null SHA
    /// implies Published.
    /// </summary>
    public static DraftPublishResult Published(string targetBranch, string sha) =>
        new(DraftPublishStatus.Published, targetBranch, sha, Array.Empty<ValidationViolation>(), Array.Empty<string>());

    /// <summary>
    /// Nothing was committed ahead of the target, so no SHA and both lists stay empty.
    /// </summary>
    public static DraftPublishResult NothingToPublish(string targetBranch) =>
        new(DraftPublishStatus.NothingToPublish, targetBranch, null, Array.Empty<ValidationViolation>(), Array.Empty<string>());

    /// <summary>
    /// Carries the blocking violations as given; a null list is not replaced here, unlike the
    /// conflict list.
    /// </summary>
    public static DraftPublishResult Invalid(string targetBranch, IReadOnlyList<ValidationViolation> violations) =>
        new(DraftPublishStatus.Invalid, targetBranch, null, violations, Array.Empty<string>());

    /// <summary>
    /// A null conflict list becomes an empty array, so callers can enumerate ConflictFiles without
    /// a null check.
    /// </summary>
    public static DraftPublishResult Conflicted(string targetBranch, IReadOnlyList<string> conflictFiles) =>
        new(DraftPublishStatus.Conflicted, targetBranch, null, Array.Empty<ValidationViolation>(), conflictFiles ?? Array.Empty<string>());
}
