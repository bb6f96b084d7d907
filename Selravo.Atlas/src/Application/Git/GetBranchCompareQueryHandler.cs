/*
 * Compares two branch refs after checking that each one resolves to a commit. Base is checked
 * before head, so when both are bad only the base error comes back. The comparison itself receives
 * the original ref names, not the resolved SHAs.
 */
using MediatR;

using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

/// <summary>
/// Query to compute the diff between two branch refs, expressed as <c>Base..Head</c>.
/// </summary>
public sealed record GetBranchCompareQuery(string Base, string Head) : IQuery<GitCompareResult>;

/// <summary>
/// Handler for <see cref="GetBranchCompareQuery"/>. Resolves refs to SHAs (failing with
/// <c>BranchNotFound</c> if either is unresolvable), then diffs.
/// </summary>
internal sealed class GetBranchCompareQueryHandler : IQueryHandler<GetBranchCompareQuery, GitCompareResult>
{
    private readonly IGitService _git;
    private readonly IDomainResolver _resolver;

    public GetBranchCompareQueryHandler(IGitService git, IDomainResolver resolver)
    {
        _git = git;
        _resolver = resolver;
    }

    public async Task<Result<GitCompareResult>> Handle(GetBranchCompareQuery request, CancellationToken cancellationToken)
    {
        var rootPath = _resolver.GetRootPath();

        var baseError = await ResolveRefOrError(rootPath, request.Base, cancellationToken);
        if (baseError is not null)
        {
            return Result.Failure<GitCompareResult>(baseError);
        }

        var headError = await ResolveRefOrError(rootPath, request.Head, cancellationToken);
        if (headError is not null)
        {
            return Result.Failure<GitCompareResult>(headError);
        }

        // This call is not inside a try, so a GitException from the comparison reaches the caller
        // as an exception, not as a failed Result.
        var result = await _git.CompareBranchesAsync(rootPath, request.Base, request.Head, cancellationToken);
        return Result.Success(result);
    }

    /// <summary>
    /// Returns null when the ref resolves. A null SHA gives BranchNotFound, and any GitException,
    /// whatever its message, is reported as NotGitRepository.
    /// </summary>
    private async Task<Error?> ResolveRefOrError(string rootPath, string reference, CancellationToken ct)
    {
        string? sha;
        try
        {
            sha = await _git.ResolveCommitShaAsync(rootPath, reference, ct);
        }
        catch (GitException)
        {
            return GitErrors.NotGitRepository();
        }

        return sha is null ? GitErrors.BranchNotFound(reference) : null;
    }
}
