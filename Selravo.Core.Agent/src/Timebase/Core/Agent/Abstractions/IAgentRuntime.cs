using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>Runs a user message through an agent and streams its reply.</summary>
public interface IAgentRuntime
{
    /// <summary>
    /// Processes <paramref name="userContent"/> on the thread <paramref name="threadId"/> with the agent
    /// <paramref name="agentDefinition"/>, yielding the reply as it is produced.
    /// </summary>
    IAsyncEnumerable<string> ProcessMessageAsync(
        AgentDefinition agentDefinition,
        string threadId,
        IList<AIContent> userContent,
        IDictionary<string, string>? parameters = null,
        List<string>? toolSpecs = null,
        CancellationToken ct = default);
}
