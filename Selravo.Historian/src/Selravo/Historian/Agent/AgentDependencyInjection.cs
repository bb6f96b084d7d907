/*
 * Registers the historian's read and write tool providers as singleton IToolProvider services, so
 * both are resolved together whenever all providers are requested.
 */
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Agent.Abstractions;
namespace Selravo.Historian.Agent;

public static class AgentDependencyInjection
{
    public static IServiceCollection AddHistorianAgentTools(this IServiceCollection services)
    {
        services.AddSingleton<IToolProvider, HistorianReadToolProvider>();
        services.AddSingleton<IToolProvider, HistorianWriteToolProvider>();
        return services;
    }
}
