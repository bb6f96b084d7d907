/*
 * Lists the repository's branches for a client, hiding editing-session draft branches, and marks
 * which one is checked out and which is the default. The handler resolves the root path, reads
 * branches from the git service, filters out drafts, asks the default-branch resolver using the
 * remaining names, and maps each branch to a GitBranchInfo in the git service's order.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

public sealed record GetGitBranchesQuery : IQuery<IReadOnlyList<GitBranchInfo>>;

public sealed record GitBranchInfo(string Name, bool IsCurrent, bool IsDefault, string? Upstream);

internal sealed class GetGitBranchesQueryHandler(IGitService git, IDomainResolver resolver, IDefaultBranchResolver defaultBranchResolver)
    : IQueryHandler<GetGitBranchesQuery, IReadOnlyList<GitBranchInfo>>
{
    public async Task<Result<IReadOnlyList<GitBranchInfo>>> Handle(GetGitBranchesQuery request, CancellationToken cancellationToken)
    {
        var rootPath = resolver.GetRootPath();

        // Drafts are dropped before the default lookup, so the resolver never sees their names.
        var branches = (await git.GetBranchesAsync(rootPath, cancellationToken))
            .Where(b => !DraftSessionNaming.IsDraftBranch(b.Name))
            .ToList();

        // The default branch is resolved from the visible branch names, so a catalog with no
        // remote default set still names one.
        var defaultBranch = await defaultBranchResolver.ResolveAsync(rootPath, branches.Select(b => b.Name).ToList(), cancellationToken);

        // When the resolver returns null, IsDefault is false for every branch; otherwise the match
        // is an exact, case-sensitive string comparison.
        var result = branches
            .Select(b => new GitBranchInfo(b.Name, b.IsCurrent, defaultBranch is not null && b.Name == defaultBranch, b.Upstream))
            .ToList();

        return Result.Success<IReadOnlyList<GitBranchInfo>>(result);
    }
}
