using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Selravo.Core.Agent.Abstractions;
using Selravo.Collector.Auth;

namespace Selravo.Collector.Infrastructure.Mcp;

/// <summary>
/// Collector agent MCP-server DI registration + endpoint mapping.
/// </summary>
public static class McpServerRegistration
{
	/// <summary>
	/// Maps the collectors <c>/mcp</c> streamable-HTTP endpoint and applies the collectors auth gate when
	/// auth is enabled. The already authenticated caller's
	/// bearer travels with the agentic loop's HttpClient through the collector-API self-call chain, so the
	/// generated typed client calling <c>/api/*</c> receives the same Bearer header and the
	/// collectors auth layer composes (no per-tool claims forwarding needed here).
	/// </summary>
	/// <param name="endpoints">The application's endpoint route builder.</param>
	/// <param name="configuration">Application configuration, read for the collectors auth gate.</param>
	/// <returns>The MCP endpoint convention builder for further configuration by the caller.</returns>
	/// <remarks>
	/// The auth gate is taken via the collectors existing IsAuthEnabled extension (reads from the
	/// IConfiguration the caller threads in) and gates with RequireAuthorization("ApiAccess").
	/// </remarks>
	public static IEndpointConventionBuilder MapCollectorMcp (this IEndpointRouteBuilder endpoints, IConfiguration configuration)
	{
		// The route is always mapped; authorization is added only when auth is on, so with auth
		// off /mcp is anonymous.
		var builder = endpoints.MapMcp ("/mcp");
		if (configuration.IsAuthEnabled ())
			builder.RequireAuthorization ("ApiAccess");
		return builder;
	}

	/// <summary>
	/// Registers the streamable-HTTP server-side DI for the collector Mcp and wires the collectors read/skill
	/// <see cref="IToolProvider"/> catalog in at-construction. Backend selection is the QueryBuilder provider's job; this only
	/// produces the server-side plumbing. The
	/// <paramref name="services"/> the caller threads in is the same DI used by the agentic loop, so the
	/// collector API client handler chain + HttpClient (registered by the caller) flow
	/// through the read/skill catalog at call time; this forwards to <c>AddMcpServer</c>
	/// and registers an options configurator that reads <see cref="IToolProvider"/> instances at configure time.
	/// </summary>
	/// <param name="services">The application's DI service collection.</param>
	/// <returns>The same <paramref name="services"/> instance for chaining.</returns>
	public static IServiceCollection AddCollectorMcpServer (this IServiceCollection services)
	{
		services
			.AddMcpServer (options =>
			{
				// Stamp the assemblys own platform version on the server identity an MCP client reads at
				// initialize, so every self-invoking deployment (agent host, supervisor) reports
				// one consistent version instead of the SDK default 1.0.0.
				string version = typeof (McpServerRegistration).Assembly.GetName ().Version?.ToString () ?? "0.0.0";
				// Falls back to "0.0.0" when the assembly has no version.
				options.ServerInfo = new ModelContextProtocol.Protocol.Implementation
				{
					Name = "Selravo.Collector",
					Version = version
				};
			})
			.WithHttpTransport ();

		// A singleton IConfigureOptions runs after all other configuration sources, so the assembled
		// ToolCollection holds the union of every registered IToolProvider's GetTools() output.
		services.AddSingleton<IConfigureOptions<ModelContextProtocol.Server.McpServerOptions>, ConfigureMcpToolsFromProviders> ();

		return services;
	}

	private sealed class ConfigureMcpToolsFromProviders (
		IEnumerable<IToolProvider> providers,
		ILogger<ConfigureMcpToolsFromProviders> logger) :
		IConfigureOptions<ModelContextProtocol.Server.McpServerOptions>
	{
		public void Configure (ModelContextProtocol.Server.McpServerOptions options)
		{
			// Start from any tool collection already configured and add the selected providers' tools to it.
			ModelContextProtocol.Server.McpServerPrimitiveCollection<ModelContextProtocol.Server.McpServerTool> tools
				= options.ToolCollection ?? new ModelContextProtocol.Server.McpServerPrimitiveCollection<ModelContextProtocol.Server.McpServerTool> ();
			// Counters feed only the summary log line below.
			int added = 0;
			int skipped = 0;
			// Only these four provider types are exposed over MCP; other registered IToolProvider
			// instances, such as CollectorWriteToolProvider, are left out.
			foreach (var provider in providers.Where (p => p is Infrastructure.Agent.CollectorToolProvider
				|| p is Selravo.Core.Agent.Skills.SkillToolProvider
				|| p is Selravo.Core.Agent.Agents.AgentToolProvider
				|| p is Selravo.Core.Agent.Tools.GetLogsToolProvider))
			{
				IEnumerable<AITool> providerTools;
				// One throwing provider is logged and skipped so the remaining providers still
				// register.
				try
				{
					providerTools = provider.GetTools ();
				}
				catch (Exception ex)
				{
					logger.LogError (ex, "Tool provider {Provider} threw from GetTools(); skipping", provider.Name);
					continue;
				}
				foreach (var tool in providerTools)
				{
					// Non-AIFunction tools cannot go through McpServerTool.Create and are counted
					// as skipped.
					if (tool is not AIFunction fn)
					{
						skipped++;
						continue;
					}
					var wrapped = McpErrorSurfacingWrapper.Wrap (fn);
					var server = ModelContextProtocol.Server.McpServerTool.Create (wrapped);
					// TryAdd keeps the first tool with a given name, so provider enumeration order
					// decides which duplicate survives.
					if (tools.TryAdd (server))
						added++;
					else
					{
						logger.LogWarning ("Duplicate MCP tool '{Name}'; kept first registration", wrapped.Name);
						skipped++;
					}
				}
			}
			// Written back so a newly created collection replaces a null ToolCollection.
			options.ToolCollection = tools;
			logger.LogInformation ("Collector MCP server registered {Added} read/skill tool(s) (skipped {Skipped})", added, skipped);
		}
	}
}
