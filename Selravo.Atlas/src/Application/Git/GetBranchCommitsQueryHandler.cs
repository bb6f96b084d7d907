using MediatR;

using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

/// <summary>
/// Query to list the commits of <see cref="Branch"/>.
/// Returns one page of at most <see cref="Limit"/> commits, continuing from <see cref="Cursor"/>.
/// </summary>
public sealed record GetBranchCommitsQuery(string Branch, int Limit, string? Cursor) : IQuery<GitCommitsPage>;

/// <summary>
/// Handler for <see cref="GetBranchCommitsQuery"/>.
/// </summary>
internal sealed class GetBranchCommitsQueryHandler : IQueryHandler<GetBranchCommitsQuery, GitCommitsPage>
{
    private readonly IGitService _git;
    private readonly IDomainResolver _resolver;

    public GetBranchCommitsQueryHandler(IGitService git, IDomainResolver resolver)
    {
        _git = git;
        _resolver = resolver;
    }

    public async Task<Result<GitCommitsPage>> Handle(GetBranchCommitsQuery request, CancellationToken cancellationToken)
    {
        var rootPath = _resolver.GetRootPath();

        try
        {
            // Limit and Cursor are passed through unchecked, so paging rules and their range are
            // up to the git service.
            var page = await _git.GetBranchCommitsAsync(
                rootPath, request.Branch, request.Limit, request.Cursor, cancellationToken);
            return Result.Success(page);
        }
        catch (GitException ex) when (IsBranchNotFound(ex))
        {
            return Result.Failure<GitCommitsPage>(GitErrors.BranchNotFound(request.Branch));
        }
        catch (GitException ex)
        {
            return Result.Failure<GitCommitsPage>(GitErrors.BranchOperationFailed(ex.Message));
        }
    }

    // The branch does not exist, so git has no revision to walk. The error text is matched
    // case-insensitively.
    private static bool IsBranchNotFound(GitException ex) =>
        ex.Message.Contains("unknown revision", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("does not have any commits", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("bad revision", StringComparison.OrdinalIgnoreCase);
}
