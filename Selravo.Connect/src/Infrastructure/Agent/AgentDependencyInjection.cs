using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Skills;
using Selravo.Core.Agent.Agents;
using Selravo.Core.Agent.Tools;
using Selravo.Connect.Infrastructure.Agent;

namespace Selravo.Connect.Infrastructure.Agent;

/// <summary>
/// DI registration for the agent tool-provider and context-provider infrastructure.
/// </summary>
public static class AgentDependencyInjection
{
    /// <summary>
    /// Registers connector-specific agent infrastructure: the read and write tool providers
    /// and the context provider.
    /// </summary>
    public static IServiceCollection AddConnectorAgentTools(this IServiceCollection services)
    {
        // Both providers are registered as IToolProvider, so consumers that resolve
        // IEnumerable<IToolProvider> receive both and must pick the ones they need.
        services.AddSingleton<IToolProvider, ConnectorToolProvider>();
        services.AddSingleton<IToolProvider, ConnectorWriteToolProvider>();
        services.AddSingleton<IContextProvider, ConnectorContextProvider>();
        return services;
    }
}
