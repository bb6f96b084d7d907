using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

using Selravo.Core.Agent.Abstractions;

namespace Selravo.Collector.Infrastructure.Agent;

/// <summary>
/// DI registration helpers for the collectors agent port. The generic agentic-loop services (Agent
/// session store / skill host context / agent invocation context / agent tunable / chat client
/// resolver) are registered by core <c>AddSelravoAgent</c>; this adds the collector tool providers + a
/// minimal context provider so the per-tool collector API client handlers resolve through the
/// same IOC the generic loop reads. Adding the collectors provider here means production Collector.Api +
/// tests AND McpServerRegistration.ConfigureMcpToolsFromProviders (which lists IToolProvider instances and
/// includes only the hand-wired core providers plus
/// CollectorToolProvider) all see the same tool set.
/// </summary>
public static class AgentDependencyInjection
{
	/// <summary>
	/// Registers the collectors read/skill tool provider, collector context provider, and collector
	/// write tool provider into the shared DI container for the agentic loop.
	/// </summary>
	/// <param name="services">DI service collection.</param>
	/// <returns>The same <paramref name="services"/> instance for chaining.</returns>
	public static IServiceCollection AddCollectorAgentTools (this IServiceCollection services)
	{
		// Several IToolProvider singletons are registered; consumers that resolve
		// IEnumerable<IToolProvider> get all of them in registration order.
		services.AddSingleton<IToolProvider, CollectorToolProvider> ();
		// CollectorWriteToolProvider is the write verb side of the collector tools.
		services.AddSingleton<IToolProvider, CollectorWriteToolProvider> ();
		// A singleton, so one context provider instance is shared by every agent session.
		services.AddSingleton<IContextProvider, CollectorContextProvider> ();
		return services;
	}
}
