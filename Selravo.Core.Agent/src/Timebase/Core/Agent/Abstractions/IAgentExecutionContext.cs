namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// The ambient facts of the agent execution currently in flight: which agent runs, on which branch, for
/// which user with which roles, and in which session.
/// </summary>
public interface IAgentExecutionContext
{
    /// <summary>The name of the running agent.</summary>
    string AgentName { get; }

    /// <summary>The branch the execution works against.</summary>
    string Branch { get; }

    /// <summary>The user on whose behalf the agent acts.</summary>
    string ActingUser { get; }

    /// <summary>The acting user's roles.</summary>
    IReadOnlyCollection<string> Roles { get; }

    /// <summary>The session the execution belongs to.</summary>
    string SessionId { get; }
}

/// <summary>Populates the <see cref="IAgentExecutionContext"/> for the current execution.</summary>
public interface IAgentExecutionContextSetter
{
    /// <summary>Sets the running agent's name.</summary>
    void SetAgentName(string agentName);

    /// <summary>Sets the branch.</summary>
    void SetBranch(string branch);

    /// <summary>Sets the acting user.</summary>
    void SetActingUser(string actingUser);

    /// <summary>Sets the acting user's roles.</summary>
    void SetRoles(IEnumerable<string> roles);

    /// <summary>Sets the session id.</summary>
    void SetSessionId(string sessionId);
}
