using Microsoft.Extensions.DependencyInjection;

namespace Selravo.Core.Agent.Tools;

public static class GetLogsToolExtensions
{
    public static IServiceCollection AddSelravoGetLogsTool(this IServiceCollection services, string? logsPath = null)
    {
        // Falls back to fresh option instances so this tool works even when AddSelravoAgent was
        // not called; the execution context may be null.
        services.AddSingleton<Abstractions.IToolProvider>(sp =>
            new GetLogsToolProvider(
                sp.GetService<AgentOptions>() ?? new AgentOptions(),
                sp.GetService<AgentResilienceOptions>() ?? new AgentResilienceOptions(),
                sp.GetService<Abstractions.IAgentExecutionContext>(),
                logsPath: logsPath));
        return services;
    }
}
