using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>Builds a runnable chat agent from its manifest.</summary>
public interface IAgentFactory
{
    /// <summary>
    /// Creates the agent described by <paramref name="manifest"/>, with optional parameters and tools added
    /// on top of the ones the manifest names.
    /// </summary>
    Task<ChatClientAgent> CreateAgentAsync(
        AgentManifest manifest,
        IDictionary<string, string>? parameters = null,
        IList<AITool>? additionalTools = null,
        CancellationToken ct = default);
}
