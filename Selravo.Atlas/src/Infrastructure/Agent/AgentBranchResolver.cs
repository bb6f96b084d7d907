namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Resolves the branch of an agent session from the operator's pick (<see cref="AgentBranchChoices"/>)
/// against the live branch catalog: a pick that still exists wins; a pick that is gone is reported
/// and leaves no branch in scope; otherwise a repository with exactly one branch uses it.
/// </summary>
public sealed class AgentBranchResolver
{
    private readonly IAgentBranchCatalog _catalog;
    private readonly AgentBranchChoices _choices;

    public AgentBranchResolver(IAgentBranchCatalog catalog, AgentBranchChoices choices)
    {
        _catalog = catalog;
        _choices = choices;
    }

    public async Task<AgentBranchResolution> ResolveAsync(string? sessionId, CancellationToken ct)
    {
        var branches = await _catalog.ListAsync(ct);
        var chosen = string.IsNullOrEmpty(sessionId) ? null : _choices.Get(sessionId);

        if (chosen is not null)
        {
            if (branches.Any(b => string.Equals(b.Name, chosen, StringComparison.Ordinal)))
            {
                return new AgentBranchResolution(chosen, AgentBranchSource.Chosen, null, branches.Count);
            }

            return new AgentBranchResolution(null, AgentBranchSource.None, chosen, branches.Count);
        }

        return branches.Count == 1
            ? new AgentBranchResolution(branches[0].Name, AgentBranchSource.OnlyBranch, null, 1)
            : new AgentBranchResolution(null, AgentBranchSource.None, null, branches.Count);
    }
}
