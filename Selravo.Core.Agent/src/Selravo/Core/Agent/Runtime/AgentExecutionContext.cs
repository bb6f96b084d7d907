/*
 * Holds the current agent name, branch, acting user, roles and session id in static AsyncLocal
 * slots. Every instance therefore reads the same values within one async flow. A value set inside
 * an awaited child call does not flow back to its caller.
 */
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Runtime;

internal sealed class AgentExecutionContext : IAgentExecutionContext, IAgentExecutionContextSetter
{
    private static readonly AsyncLocal<string?> _agentName = new();
    private static readonly AsyncLocal<string?> _branch = new();
    private static readonly AsyncLocal<string?> _actingUser = new();
    private static readonly AsyncLocal<IReadOnlyCollection<string>?> _roles = new();
    private static readonly AsyncLocal<string?> _sessionId = new();

    public string? AgentName => _agentName.Value;
    public string? Branch => _branch.Value;
    public string? ActingUser => _actingUser.Value;
    public IReadOnlyCollection<string> Roles => _roles.Value ?? Array.Empty<string>();
    public string? SessionId => _sessionId.Value;

    public void SetAgentName(string agentName) => _agentName.Value = agentName;
    public void SetBranch(string branch) => _branch.Value = branch;
    public void SetActingUser(string actingUser) => _actingUser.Value = actingUser;
    /// <summary>
    /// Copies the roles into a new array, so later changes to the caller's collection do not show
    /// here; passing null stores an empty array.
    /// </summary>
    public void SetRoles(IEnumerable<string>? roles) => _roles.Value = roles?.ToArray() ?? Array.Empty<string>();
    public void SetSessionId(string sessionId) => _sessionId.Value = sessionId;
}
