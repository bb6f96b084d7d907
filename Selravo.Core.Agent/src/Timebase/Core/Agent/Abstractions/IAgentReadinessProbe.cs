namespace Selravo.Core.Agent.Abstractions;

/// <summary>Reports whether the agent host is ready to serve.</summary>
public interface IAgentReadinessProbe
{
    /// <summary>Checks the host's readiness.</summary>
    ValueTask<AgentReadiness> CheckAsync(CancellationToken ct = default);
}
