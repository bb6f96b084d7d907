using Microsoft.Extensions.AI;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Skills;
using Selravo.Core.Agent.Agents;
using Selravo.Core.Agent.Tools;
using Selravo.Connect.Infrastructure.Agent;

namespace Selravo.Connect.Infrastructure.Mcp;

/// <summary>
/// Exposes the host's existing <see cref="IToolProvider"/> tools as Model Context Protocol
/// tools on a streamable-HTTP endpoint, so external agents can call them as MCP clients.
///
/// <para>A <see cref="McpErrorSurfacingWrapper"/> is applied to each AIFunction before registration.</para>
/// </summary>
public static class McpServerRegistration
{
    /// <summary>
    /// Adds the MCP server with the streamable-HTTP transport via ASP.NET Core, plus a tool
    /// catalog built from the connector, skill, agent and log <see cref="IToolProvider"/>
    /// instances registered in DI.
    /// </summary>
    public static IServiceCollection AddConnectorMcpServer(this IServiceCollection services)
    {
        // The version falls back to "0.0.0" when the assembly carries none, so ServerInfo always
        // has a version string.
        services.AddMcpServer(options =>
        {
            var version = typeof(McpServerRegistration).Assembly.GetName().Version?.ToString() ?? "0.0.0";
            options.ServerInfo = new Implementation
            {
                Name = "Selravo.Connect",
                Version = version,
            };
        })
        .WithHttpTransport();

        // Tools are added through an options callback rather than inline, so the providers are
        // resolved from DI when the MCP options are first built, not while services are still
        // being registered.
        services.AddSingleton<
            Microsoft.Extensions.Options.IConfigureOptions<ModelContextProtocol.Server.McpServerOptions>,
            ConfigureMcpToolsFromProviders>();

        return services;
    }

    /// <summary>
    /// Builds the MCP tool collection from the selected <see cref="IToolProvider"/> instances,
    /// wrapping each AIFunction with <see cref="McpErrorSurfacingWrapper"/>. Tools that are not
    /// functions and duplicate names are skipped.
    /// </summary>
    private sealed class ConfigureMcpToolsFromProviders : Microsoft.Extensions.Options.IConfigureOptions<ModelContextProtocol.Server.McpServerOptions>
    {
        private readonly IEnumerable<IToolProvider> _providers;
        private readonly ILogger<ConfigureMcpToolsFromProviders> _logger;

        public ConfigureMcpToolsFromProviders(
            IEnumerable<IToolProvider> providers,
            ILogger<ConfigureMcpToolsFromProviders> logger)
        {
            _providers = providers;
            _logger = logger;
        }

        public void Configure(ModelContextProtocol.Server.McpServerOptions options)
        {
            // Reuses any collection that was already configured, so tools added elsewhere are kept
            // and take part in the duplicate-name check below.
            var collection = options.ToolCollection ?? new McpServerPrimitiveCollection<McpServerTool>();
            var added = 0;
            var skipped = 0;
            // Only these four provider types are published over MCP. Any other registered
            // IToolProvider, such as ConnectorWriteToolProvider, is never exposed on this
            // endpoint.
            var toolProviders = _providers
                .Where(static p => p is ConnectorToolProvider || p is SkillToolProvider || p is AgentToolProvider || p is GetLogsToolProvider);
            foreach (var provider in toolProviders)
            {
                IEnumerable<AITool> tools;
                // One failing provider is logged and skipped so that it cannot stop the rest of
                // the catalog from being built.
                try { tools = provider.GetTools(); }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Tool provider {Provider} threw from GetTools(); skipping", provider.Name);
                    continue;
                }

                foreach (var tool in tools)
                {
                    // Only AIFunction instances can be turned into MCP tools. Other AITool kinds
                    // are counted as skipped.
                    if (tool is not AIFunction fn)
                    {
                        skipped++;
                        continue;
                    }

                    var wrapped = McpErrorSurfacingWrapper.Wrap(fn);
                    var mcpTool = McpServerTool.Create(wrapped);
                    // TryAdd rejects a name that is already present, so the first provider in
                    // enumeration order wins. Later tools with the same name are logged and
                    // dropped.
                    if (collection.TryAdd(mcpTool))
                    {
                        added++;
                    }
                    else
                    {
                        _logger.LogWarning("Duplicate MCP tool '{Name}'; kept first registration", wrapped.Name);
                        skipped++;
                    }
                }
            }
            options.ToolCollection = collection;
            _logger.LogInformation("Connector MCP server registered {Added} tool(s) (skipped {Skipped})", added, skipped);
        }
    }
}
