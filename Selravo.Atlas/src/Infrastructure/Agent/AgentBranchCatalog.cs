/*
 * Hands out the repository's branch list, fetching it once through a MediatR query in a fresh
 * service scope and keeping the result until Invalidate clears it. A failed query throws and
 * leaves nothing cached, so the next call tries again.
 */
using MediatR;
using Selravo.Atlas.Application.Git;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// <see cref="IAgentBranchCatalog"/> over <see cref="GetGitBranchesQuery"/>, cached until
/// <see cref="Invalidate"/>.
/// </summary>
internal sealed class AgentBranchCatalog : IAgentBranchCatalog
{
    private readonly IServiceScopeFactory _scopes;
    private volatile IReadOnlyList<GitBranchInfo>? _cached;

    public AgentBranchCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<IReadOnlyList<GitBranchInfo>> ListAsync(CancellationToken ct = default)
    {
        // The volatile field is read once into a local so the null check and the return see the
        // same list even if Invalidate runs in between.
        var cached = _cached;
        if (cached is not null)
        {
            return cached;
        }

        using var scope = _scopes.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        var result = await sender.Send(new GetGitBranchesQuery(), ct);
        if (result.IsFailure)
        {
            throw new InvalidOperationException(result.Error.Message);
        }

        _cached = result.Value;
        return result.Value;
    }

    public void Invalidate() => _cached = null;
}
