using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Providers;

namespace Selravo.Pulse.Services.Agent;

/// <summary>
/// Pulse-specific registrations for the shared Agent SDK: tool providers and the
/// conversational interpreter.
/// </summary>
public static class AgentDependencyInjection
{
    /// <summary>
    /// Adds Pulse's tool providers to the dependency-injection container.
    /// </summary>
    public static IServiceCollection AddPulseAgentTools(this IServiceCollection services)
    {
        // Registered with AddSingleton rather than TryAdd, so all three providers are resolved
        // together as IEnumerable<IToolProvider>; calling this twice registers each one twice.
        services.AddSingleton<IToolProvider, PulseSelfServiceToolProvider>();
        services.AddSingleton<IToolProvider, PulseAdminReadToolProvider>();
        services.AddSingleton<IToolProvider, PulseAdminWriteToolProvider>();

        return services;
    }

    /// <summary>
    /// Adds Pulse's <see cref="IRawStreamUpdateInterpreter"/> registration, keeping any
    /// registration applied earlier.
    /// </summary>
    public static IServiceCollection AddPulseAgentInterpreter(this IServiceCollection services)
    {
        // TryAdd does nothing if an interpreter is already registered, so a registration made
        // earlier replaces this default.
        services.TryAddSingleton<IRawStreamUpdateInterpreter, AnthropicRawStreamUpdateInterpreter>();

        return services;
    }
}
