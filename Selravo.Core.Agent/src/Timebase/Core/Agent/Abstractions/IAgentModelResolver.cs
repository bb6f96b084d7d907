using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>Resolves the chat client an agent's manifest calls for.</summary>
public interface IAgentModelResolver
{
    /// <summary>Returns the chat client for <paramref name="manifest"/>'s model.</summary>
    IChatClient ResolveChatClient(AgentManifest manifest);
}
