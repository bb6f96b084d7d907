namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// The branch in scope for an agent session when no page gives one.
/// </summary>
/// <param name="Branch">The branch in scope, or null.</param>
/// <param name="Source">How <paramref name="Branch"/> was found; None when there is none.</param>
/// <param name="GoneChoice">A branch picked earlier in the session that no longer exists.</param>
/// <param name="BranchCount">Number of branches in the repository.</param>
public sealed record AgentBranchResolution(
    string? Branch,
    AgentBranchSource Source,
    string? GoneChoice,
    int BranchCount);
