/*
 * Carries a merge's outcome: success, conflicts, and the conflicting file paths.
 */
namespace Selravo.Atlas.Infrastructure.Git;

public record GitMergeResult(
    bool Success,
    bool HasConflicts,
    IReadOnlyList<string> ConflictFiles
);
