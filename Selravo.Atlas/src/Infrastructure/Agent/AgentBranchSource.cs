namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// How the branch of an agent session was determined.
/// </summary>
public enum AgentBranchSource
{
    /// <summary>
    /// None is zero, the default for an uninitialised value.
    /// </summary>
    None = 0,
    Chosen = 1,
    OnlyBranch = 2,
}
