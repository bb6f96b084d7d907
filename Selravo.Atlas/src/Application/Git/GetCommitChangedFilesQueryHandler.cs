/*
 * Lists the files changed by one commit in the resolved repository root and turns git errors into
 * failed Results. An error whose text suggests the SHA does not exist becomes CommitNotFound.
 * Every other GitException is reported as BranchOperationFailed with the raw git message.
 */
using MediatR;

using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

/// <summary>
/// Query to list the files a commit affects.
/// </summary>
public sealed record GetCommitChangedFilesQuery(string CommitSha) : IQuery<IReadOnlyList<CommitChangedFile>>;

/// <summary>
/// Handler for <see cref="GetCommitChangedFilesQuery"/>.
/// </summary>
internal sealed class GetCommitChangedFilesQueryHandler : IQueryHandler<GetCommitChangedFilesQuery, IReadOnlyList<CommitChangedFile>>
{
    private readonly IGitService _git;
    private readonly IDomainResolver _resolver;

    public GetCommitChangedFilesQueryHandler(IGitService git, IDomainResolver resolver)
    {
        _git = git;
        _resolver = resolver;
    }

    public async Task<Result<IReadOnlyList<CommitChangedFile>>> Handle(GetCommitChangedFilesQuery request, CancellationToken cancellationToken)
    {
        var rootPath = _resolver.GetRootPath();

        try
        {
            // Whatever list comes back, even an empty one, is returned as a success; only an
            // exception produces a failure.
            var files = await _git.GetCommitChangedFilesAsync(rootPath, request.CommitSha, cancellationToken);

            return Result.Success(files);
        }
        catch (GitException ex) when (IsCommitNotFound(ex))
        {
            return Result.Failure<IReadOnlyList<CommitChangedFile>>(GitErrors.CommitNotFound(request.CommitSha));
        }
        catch (GitException ex)
        {
            // Filters are evaluated in order, so this fallback only sees git errors that matched
            // none of the not-found phrases.
            return Result.Failure<IReadOnlyList<CommitChangedFile>>(GitErrors.BranchOperationFailed(ex.Message));
        }
    }

    // A pruned or mistyped sha. Matched case-insensitively, against diagnostic text only.
    private static bool IsCommitNotFound(GitException ex) =>
        ex.Message.Contains("bad object", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("unknown revision", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("ambiguous argument", StringComparison.OrdinalIgnoreCase);
}
