/*
 * Deletes a local branch in the resolved repository root after guarding it, then cleans up once
 * the delete succeeds. DeleteAsync refuses draft-session branches and the default branch. It moves
 * HEAD to the default branch when the target is checked out and, unless forced, requires the
 * branch tip to be reachable from the default branch. Git errors are mapped to domain failures by
 * their message text. Only on success does Handle unload the branch's compiled worlds, report the
 * freed licence allocation and announce the deletion, and failures in those steps are logged,
 * never returned.
 */
using MediatR;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Licensing;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

using static Selravo.Atlas.Infrastructure.Licensing.AtlasLicenseConsumptionReporterExtensions;

namespace Selravo.Atlas.Application.Git;

/// <summary>
/// Handler for <see cref="DeleteGitBranchCommand"/>. Delegates to <see cref="IGitService.DeleteBranchAsync"/>.
/// </summary>
internal sealed class DeleteGitBranchCommandHandler : ICommandHandler<DeleteGitBranchCommand>
{
    private readonly IGitService _git;
    private readonly IDomainResolver _resolver;
    private readonly IDefaultBranchResolver _defaultBranchResolver;
    /// <summary>
    /// Optional: when null, EvictWorlds does nothing, so no worlds are unloaded and no freed
    /// allocation is reported.
    /// </summary>
    private readonly IWorldCache? _worldCache;
    private readonly IAtlasLicenseConsumptionReporter _consumption;
    private readonly ILogger<DeleteGitBranchCommandHandler> _logger;
    private readonly IRepositoryChangeNotifier _repositoryChanges;

    public DeleteGitBranchCommandHandler(
        IGitService git,
        IDomainResolver resolver,
        IDefaultBranchResolver defaultBranchResolver,
        IWorldCache? worldCache = null,
        IAtlasLicenseConsumptionReporter? consumption = null,
        ILogger<DeleteGitBranchCommandHandler>? logger = null,
        IRepositoryChangeNotifier? repositoryChanges = null)
    {
        _git = git;
        _resolver = resolver;
        _defaultBranchResolver = defaultBranchResolver;
        _worldCache = worldCache;
        _consumption = consumption!;
        // These null-object defaults let AnnounceDelete and the logging calls run without null
        // checks.
        _logger = logger ?? NullLogger<DeleteGitBranchCommandHandler>.Instance;
        _repositoryChanges = repositoryChanges ?? NullRepositoryChangeNotifier.Instance;
    }

    public async Task<Result> Handle(DeleteGitBranchCommand request, CancellationToken cancellationToken)
    {
        var result = await DeleteAsync(request, cancellationToken);

        // Clean-up runs only on success, and eviction comes before the announcement. Both steps
        // catch and log their own exceptions, so a completed delete is still returned as a
        // success.
        if (result.IsSuccess)
        {
            EvictWorlds(request.BranchName);
            AnnounceDelete(request.BranchName);
        }

        return result;
    }

    private void AnnounceDelete(string branch)
    {
        // A listener's failure becomes a warning and never turns the finished delete into a
        // failure.
        try
        {
            _repositoryChanges.BranchDeleted(branch);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Branch {Branch} was deleted but the change could not be announced.",
                branch);
        }
    }

    private async Task<Result> DeleteAsync(DeleteGitBranchCommand request, CancellationToken cancellationToken)
    {
        var rootPath = _resolver.GetRootPath();

        // This is checked before any git call, so a draft branch is rejected without listing
        // branches.
        if (DraftSessionNaming.IsDraftBranch(request.BranchName))
        {
            return Result.Failure(GitErrors.CannotModifyDraftBranch(request.BranchName));
        }

        var branches = await _git.GetBranchesAsync(rootPath, cancellationToken);
        // The resolver gets the existing branch names to choose from. It may return null, and then
        // the default-branch guard, the HEAD move and the merge check are all skipped.
        var defaultBranch = await _defaultBranchResolver.ResolveAsync(
            rootPath,
            branches.Select(b => b.Name).ToList(),
            cancellationToken);

        // The default branch must be immune even though it may not exist in the
        // repository yet (initial state before any commit).
        if (defaultBranch is not null &&
            string.Equals(defaultBranch, request.BranchName, StringComparison.Ordinal))
        {
            return Result.Failure(GitErrors.CannotDeleteDefaultBranch(request.BranchName));
        }

        try
        {
            var isCurrentBranch = branches.Any(b =>
                b.IsCurrent && string.Equals(b.Name, request.BranchName, StringComparison.Ordinal));

            // Git refuses to delete the checked-out branch, so HEAD is moved off it first. With no
            // default branch the move is skipped and the delete is attempted as is.
            if (isCurrentBranch && defaultBranch is not null)
            {
                await _git.MoveHeadAsync(rootPath, defaultBranch, cancellationToken);
            }

            // If not forced, verify the branch is fully merged before deleting
            var branchExists = branches.Any(b =>
                string.Equals(b.Name, request.BranchName, StringComparison.Ordinal));

            // Example: if the default branch already contains tip abc123, the merge base is abc123
            // and the delete goes ahead. If the branch has an extra commit def456, the merge base
            // is an older commit, differs from def456, and the delete is refused. A branch missing
            // from the listing skips this check.
            if (!request.Force && defaultBranch is not null && branchExists)
            {
                var mergeBase = await _git.GetMergeBaseAsync(
                    rootPath, defaultBranch, request.BranchName, cancellationToken);
                var branchSha = await _git.ResolveCommitShaAsync(
                    rootPath, request.BranchName, cancellationToken);

                if (mergeBase is null || branchSha is null ||
                    !string.Equals(mergeBase, branchSha, StringComparison.Ordinal))
                {
                    return Result.Failure(GitErrors.BranchNotFullyMerged(request.BranchName));
                }

                // Use force=true in the underlying call since we've already verified merge status
                await _git.DeleteBranchAsync(rootPath, request.BranchName, force: true, cancellationToken);
                return Result.Success();
            }

            // This is reached when forced, when there is no default branch, or when the branch was
            // not listed. An unforced delete can still fail with a not-fully-merged or not-found
            // git error, and those are mapped below.
            await _git.DeleteBranchAsync(rootPath, request.BranchName, request.Force, cancellationToken);
            return Result.Success();
        }
        catch (GitException ex) when (IsBranchNotFound(ex))
        {
            return Result.Failure(GitErrors.BranchNotFound(request.BranchName));
        }
        catch (GitException ex) when (IsNotFullyMerged(ex))
        {
            return Result.Failure(GitErrors.BranchNotFullyMerged(request.BranchName));
        }
        catch (GitException ex)
        {
            // Filters are tried in order, so this catch-all only sees git errors matching neither
            // heuristic. That includes failures from moving HEAD, finding the merge base or
            // resolving the tip.
            return Result.Failure(GitErrors.BranchOperationFailed(ex.Message));
        }
    }

    private void EvictWorlds(string branch)
    {
        if (_worldCache is null)
            return;

        IReadOnlyList<string> evicted;

        try
        {
            // This returns the domains whose compiled worlds for the branch were unloaded. If it
            // throws, the licence report is skipped.
            evicted = _worldCache.InvalidateBranch(branch);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Branch {Branch} was deleted but its compiled worlds could not all be unloaded: {Error}. They will be pruned at the next restart.",
                branch, ex.Message);

            return;
        }

        // Nothing was loaded for this branch, so no allocation was freed and nothing is reported.
        if (evicted.Count == 0)
            return;

        foreach (var domain in evicted)
        {
            _logger.LogInformation(
                "Unloaded the compiled world for {Branch}/{Domain} because its branch was deleted: its instances no longer count toward the licence.",
                branch, domain);
        }

        // The freed allocation is reported once per delete, however many domains were unloaded.
        _consumption.ReportFreedAllocation(_logger, "A branch delete");
    }

    // Heuristic for the git error message when the branch does not exist.
    private static bool IsBranchNotFound(GitException ex) =>
        ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("did not match", StringComparison.OrdinalIgnoreCase);

    // Heuristic for the git error message when the branch has unmerged commits.
    private static bool IsNotFullyMerged(GitException ex) =>
        ex.Message.Contains("not fully merged", StringComparison.OrdinalIgnoreCase);
}
