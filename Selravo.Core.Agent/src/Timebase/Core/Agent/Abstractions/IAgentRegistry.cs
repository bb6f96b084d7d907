using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>The agents known to the host.</summary>
public interface IAgentRegistry
{
    /// <summary>Every available agent.</summary>
    IEnumerable<AgentManifest> GetAvailableAgents();

    /// <summary>The agent with the given name.</summary>
    AgentManifest GetAgent(string agentName);

    /// <summary>Loads the agent with the given name.</summary>
    AgentManifest LoadAgent(string agentName);

    /// <summary>Re-reads the agent definitions.</summary>
    void Reload();
}
