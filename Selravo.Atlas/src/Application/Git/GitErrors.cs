using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

/// <summary>
/// General Errors for Git-related handlers
/// </summary>
public static class GitErrors
{
    /// <summary>
    /// Indicates that the Root is not a valid Git repository.
    /// </summary>
    public static Error NotGitRepository() => new(
        "Root.NotGitRepo",
        "Root directory is not a Git repository",
        ErrorType.Validation);

    /// <summary>
    /// Indicates that the specified branch was not found.
    /// </summary>
    public static Error BranchNotFound(string branchName) => new(
        "Branch.NotFound",
        $"Branch '{branchName}' was not found.",
        ErrorType.NotFound);

    /// <summary>
    /// Indicates the supplied branch name isn't a valid Git reference name.
    /// </summary>
    public static Error InvalidBranchName(string reason) => new(
        "Branch.InvalidName",
        reason,
        ErrorType.Validation);

    /// <summary>
    /// Indicates a branch with the given name already exists.
    /// </summary>
    public static Error BranchAlreadyExists(string branchName) => new(
        "Branch.AlreadyExists",
        $"A branch named '{branchName}' already exists.",
        ErrorType.Conflict);

    /// <summary>
    /// Git's safe-delete refused: the branch has commits not merged elsewhere.
    /// </summary>
    public static Error BranchNotFullyMerged(string branchName) => new(
        "Branch.NotFullyMerged",
        $"Branch '{branchName}' is not fully merged. Use force=true to delete anyway.",
        ErrorType.Conflict);

    /// <summary>
    /// The repository's default branch cannot be deleted.
    /// </summary>
    public static Error CannotDeleteDefaultBranch(string branchName) => new(
        "Branch.CannotDeleteDefault",
        $"'{branchName}' is the default branch and cannot be deleted.",
        ErrorType.Forbidden);

    /// <summary>
    /// A Git branch operation failed for a reason other than the ones above.
    /// </summary>
    public static Error BranchOperationFailed(string detail) => new(
        "Branch.OperationFailed",
        detail,
        ErrorType.Failure);

    /// <summary>
    /// No commit exists with the given sha or ref — an unknown commit, or its base ref is unknown.
    /// </summary>
    public static Error CommitNotFound(string commitSha) => new(
        "Commit.NotFound",
        $"Commit '{commitSha}' was not found.",
        ErrorType.NotFound);

    /// <summary>
    /// The repository's default branch cannot be renamed.
    /// </summary>
    public static Error CannotRenameDefaultBranch(string branchName) => new(
        "Branch.CannotRenameDefault",
        $"'{branchName}' is the repository's default branch and cannot be renamed.",
        ErrorType.Validation);

    /// <summary>
    /// An editing-session draft branch belongs to its editing session; the only supported way to remove one
    /// is discarding the session itself.
    /// </summary>
    public static Error CannotModifyDraftBranch(string branchName) => new(
        "Branch.IsDraftSession",
        $"'{branchName}' is an editing-session draft branch and cannot be renamed or deleted directly. Discard the editing session instead.",
        ErrorType.Forbidden);
}
