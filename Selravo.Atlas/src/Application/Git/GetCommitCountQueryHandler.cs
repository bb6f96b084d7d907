/*
 * Returns a branch's commit count as reported by the git service, wrapped as a success whenever
 * the call returns.
 */
using MediatR;

using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Git;

/// <summary>
/// Query for the number of commits of a branch.
/// </summary>
public sealed record GetCommitCountQuery(string Branch) : IQuery<int>;

/// <summary>
/// Handler for <see cref="GetCommitCountQuery"/>.
/// </summary>
internal sealed class GetCommitCountQueryHandler : IQueryHandler<GetCommitCountQuery, int>
{
    private readonly IGitService _git;
    private readonly IDomainResolver _resolver;

    public GetCommitCountQueryHandler(IGitService git, IDomainResolver resolver)
    {
        _git = git;
        _resolver = resolver;
    }

    public async Task<Result<int>> Handle(GetCommitCountQuery request, CancellationToken cancellationToken)
    {
        // There is no try here, so a missing branch or any git error surfaces as an exception from
        // Handle, not as a failed Result.
        var count = await _git.GetCommitCountAsync(_resolver.GetRootPath(), request.Branch, cancellationToken);

        return Result.Success(count);
    }
}
