using MediatR;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

/// <summary>
/// Renames an existing git branch.
/// </summary>
/// <param name="OldName">Existing branch to rename. Neither the default branch nor a draft branch; checked before
/// touching git.</param>
/// <param name="NewName">New name. Must be a valid ref name and must not already exist.</param>
public sealed record RenameGitBranchCommand(
    string OldName,
    string NewName) : ICommand<string>;

/// <summary>
/// Renames a branch via <see cref="IGitService.RenameBranchAsync"/> and returns the new name. The change notification
/// is best-effort, so a notification failure can't fail a successful rename.
/// </summary>
internal sealed class RenameGitBranchCommandHandler
    : ICommandHandler<RenameGitBranchCommand, string>
{
    private readonly IGitService _git;
    private readonly IDomainResolver _resolver;
    private readonly IDefaultBranchResolver _defaultBranchResolver;
    private readonly IRepositoryChangeNotifier _repositoryChanges;

    /// <summary><paramref name="repositoryChanges"/> is optional; without it no notification is sent.</summary>
    public RenameGitBranchCommandHandler(
        IGitService git,
        IDomainResolver resolver,
        IDefaultBranchResolver defaultBranchResolver,
        IRepositoryChangeNotifier? repositoryChanges = null)
    {
        _git = git;
        _resolver = resolver;
        _defaultBranchResolver = defaultBranchResolver;
        // Swapping in the null-object notifier lets AnnounceRename call it unconditionally, so no
        // null check is needed anywhere else.
        _repositoryChanges = repositoryChanges ?? NullRepositoryChangeNotifier.Instance;
    }

    public async Task<Result<string>> Handle(RenameGitBranchCommand request, CancellationToken cancellationToken)
    {
        // The root path is resolved up front so every git call in this handler works against the
        // same repository.
        var rootPath = _resolver.GetRootPath();

        // Cheapest failure first — no git work for a bad name.
        if (GitRefName.Validate(request.NewName) is { } refNameError)
        {
            return Result.Failure<string>(GitErrors.InvalidBranchName(refNameError));
        }

        // Draft branches are never renamed, and no branch may be renamed into one — check both ends.
        if (DraftSessionNaming.IsDraftBranch(request.OldName))
        {
            return Result.Failure<string>(GitErrors.CannotModifyDraftBranch(request.OldName));
        }

        if (DraftSessionNaming.IsDraftBranch(request.NewName))
        {
            return Result.Failure<string>(GitErrors.CannotModifyDraftBranch(request.NewName));
        }

        // The default branch cannot be renamed.
        var branches = await _git.GetBranchesAsync(rootPath, cancellationToken);
        // The names passed in are the branches that exist right now; if nothing resolves, the
        // result is null and the default-branch guard simply lets the rename through.
        var defaultBranchName = await _defaultBranchResolver.ResolveAsync(
            rootPath, branches.Select(b => b.Name).ToList(), cancellationToken);
        // Compared ordinally because git ref names are case-sensitive, so "Main" is not blocked
        // when the default is "main".
        if (defaultBranchName is not null
            && string.Equals(request.OldName, defaultBranchName, StringComparison.Ordinal))
        {
            return Result.Failure<string>(GitErrors.CannotRenameDefaultBranch(request.OldName));
        }

        try
        {
            await _git.RenameBranchAsync(rootPath, request.OldName, request.NewName, cancellationToken);
            // The announcement only runs after the rename returns, so listeners never hear of a
            // rename that git rejected.
            AnnounceRename(request.OldName, request.NewName);
            return Result.Success(request.NewName);
        }
        catch (GitException ex) when (IsAlreadyExists(ex))
        {
            return Result.Failure<string>(GitErrors.BranchAlreadyExists(request.NewName));
        }
        catch (GitException ex) when (IsBranchNotFound(ex))
        {
            return Result.Failure<string>(GitErrors.BranchNotFound(request.OldName));
        }
        catch (GitException ex)
        {
            return Result.Failure<string>(GitErrors.BranchOperationFailed(ex.Message));
        }
    }

    /// <summary>The local rename already succeeded; a notification failure must not turn that into a failed
    /// command.</summary>
    private void AnnounceRename(string oldName, string newName)
    {
        try
        {
            _repositoryChanges.BranchRenamed(oldName, newName);
        }
        catch (Exception)
        {
            // Swallowed deliberately — see summary.
        }
    }

    /// <summary>
    /// Git errors are recognised only by their message text, so the more specific already-exists
    /// filter must stay ahead of the not-found filter and the catch-all.
    /// </summary>
    private static bool IsAlreadyExists(GitException ex)
        => ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any of these three phrasings counts as a missing source branch; a message matching none of
    /// them falls through to the generic operation failure.
    /// </summary>
    private static bool IsBranchNotFound(GitException ex)
        => ex.Message.Contains("no branch named", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("did not match", StringComparison.OrdinalIgnoreCase);
}
