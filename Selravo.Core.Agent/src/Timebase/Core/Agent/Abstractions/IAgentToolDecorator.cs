using Microsoft.Extensions.AI;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>Wraps a tool before it is handed to an agent.</summary>
public interface IAgentToolDecorator
{
    /// <summary>Returns the decorated form of <paramref name="tool"/>.</summary>
    AIFunction Decorate(AIFunction tool);
}
