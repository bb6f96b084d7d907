using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

/// <summary>
/// Merges <c>source</c> into <c>target</c>, as a commit authored by <c>author</c>.
/// Returns the merge result, or a reason the merge could not be completed.
/// </summary>
public sealed record MergeGitBranchCommand(string Source, string Target, CommitIdentity Author) : ICommand<GitMergeResult>;

/// <summary>
/// Routed through the write orchestrator, which is responsible for commit creation.
/// </summary>
internal sealed class MergeGitBranchCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<MergeGitBranchCommand, GitMergeResult>
{
    /// <summary>
    /// No checks happen here; validating the branch names and creating the merge commit are left to
    /// the orchestrator.
    /// </summary>
    public Task<Result<GitMergeResult>> Handle(MergeGitBranchCommand request, CancellationToken cancellationToken) =>
        orchestrator.ExecuteMergeAsync(request.Source, request.Target, request.Author, cancellationToken);
}
