using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Agent;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Agents;
using Selravo.Core.Agent.Skills;
using Selravo.Core.Agent.Tools;

namespace Selravo.Atlas.Infrastructure.Mcp;

    /// <summary>
    /// Registers the Atlas MCP server: an HTTP Model Context Protocol endpoint
    /// exposing Atlas's ontology, knowledge library, world model and
    /// domain-lifecycle verbs as discoverable tools. Atlas-specific — it surfaces
    /// only <see cref="IToolProvider"/>s registered by Atlas itself.
    /// </summary>
    public static class McpServerRegistration
    {
        /// <summary>Adds the Atlas MCP server (HTTP transport) and its tool-registration hook.</summary>
        /// <param name="services">The service collection to configure.</param>
        /// <returns>The <paramref name="services"/> for chaining.</returns>
        public static IServiceCollection AddAtlasMcpServer(this IServiceCollection services)
        {
            // The version lookup runs inside the options callback, so it happens when MCP options
            // are built rather than at registration; a null assembly version is reported as 0.0.0.
            services
                .AddMcpServer(options =>
                {
                    string version = typeof(McpServerRegistration).Assembly.GetName().Version?.ToString() ?? "0.0.0";
                    options.ServerInfo = new Implementation { Name = "Selravo.Atlas", Version = version };
                })
                .WithHttpTransport()
                .AddAuthorizationFilters();
            // The acting-user wrapper reads the caller through IHttpContextAccessor, so the
            // accessor must be registered alongside the server.
            services.AddHttpContextAccessor();
            // Registered as IConfigureOptions so the tool surface is built lazily from resolved
            // providers, after every IToolProvider registration is in the container.
            services.AddSingleton<IConfigureOptions<McpServerOptions>, ConfigureMcpTools>();
            return services;
        }

        /// <summary>
        /// Maps the Atlas MCP endpoint at <c>/mcp</c>, gated by the
        /// <c>ApiAccess</c> policy when authentication is enabled. Write tools
        /// additionally carry the <c>McpWriteAccess</c> policy.
        /// </summary>
        /// <param name="endpoints">The endpoint route builder to map onto.</param>
        /// <param name="configuration">The application configuration (read for <c>Auth:Enabled</c>).</param>
        /// <returns>The conventions builder for the mapped endpoint.</returns>
        public static IEndpointConventionBuilder MapAtlasMcp(
            this IEndpointRouteBuilder endpoints,
            IConfiguration configuration)
        {
            // Only the read gate is set here; write tools get their extra policy per tool in
            // ConfigureMcpTools, and both gates depend on the same Auth:Enabled switch.
            IEndpointConventionBuilder mcp = endpoints.MapMcp("/mcp");
            // With auth disabled the endpoint is mapped with no authorization at all, and write
            // tools are ungated too.
            if (configuration.IsAuthEnabled())
            {
                mcp.RequireAuthorization("ApiAccess");
            }
            return mcp;
        }

        /// <summary>
        /// Adds the Atlas tool surface, sourced from every exposed
        /// <see cref="IToolProvider"/>, to the MCP server's tool collection.
        /// </summary>
        private sealed class ConfigureMcpTools : IConfigureOptions<McpServerOptions>
        {
            /// <summary>Atlas read-only provider types exposed over MCP.</summary>
            private static readonly IReadOnlySet<Type> ReadProviderTypes = new HashSet<Type>
            {
                typeof(OntologyToolProvider),
                typeof(InstanceMapToolProvider),
                typeof(CypherToolProvider),
                typeof(DomainToolProvider),
                typeof(LibraryToolProvider),
                typeof(GetLogsToolProvider),
            };

            /// <summary>
            /// Atlas write provider types exposed over MCP. Every tool these
            /// surface carries the <c>McpWriteAccess</c> policy when
            /// authentication is enabled.
            /// </summary>
            private static readonly IReadOnlySet<Type> WriteProviderTypes = new HashSet<Type>
            {
                typeof(OntologyWriteToolProvider),
                typeof(InstanceMapWriteToolProvider),
                typeof(LibraryWriteToolProvider),
                typeof(DomainLifecycleToolProvider),
            };

            private readonly IEnumerable<IToolProvider> _providers;
            private readonly IConfiguration _configuration;
            private readonly IHttpContextAccessor _httpContextAccessor;
            private readonly IAgentExecutionContextSetter? _executionContextSetter;
            private readonly ILogger<ConfigureMcpTools> _logger;

            /// <summary>Initializes a new instance of the <see cref="ConfigureMcpTools"/> class.</summary>
            public ConfigureMcpTools(
                IEnumerable<IToolProvider> providers,
                IConfiguration configuration,
                IHttpContextAccessor httpContextAccessor,
                ILogger<ConfigureMcpTools> logger,
                IAgentExecutionContextSetter? executionContextSetter = null)
            {
                _providers = providers;
                _configuration = configuration;
                _httpContextAccessor = httpContextAccessor;
                _executionContextSetter = executionContextSetter;
                _logger = logger;
            }

            /// <inheritdoc />
            public void Configure(McpServerOptions options)
            {
                // An existing collection is reused so tools added by other configurators are kept,
                // and on a name clash theirs win because TryAdd keeps the first entry.
                var collection = options.ToolCollection
                    ?? new McpServerPrimitiveCollection<McpServerTool>();

                bool authEnabled = _configuration.IsAuthEnabled();
                // Null when auth is off, which is why write tools are then registered without any
                // policy; the null-forgiving use below is only reached for write providers.
                List<object>? writeMetadata = authEnabled ? [new AuthorizeAttribute("McpWriteAccess")] : null;

                // The added and skipped counters and the write-tool count feed only the summary
                // log line.
                int added = 0, skipped = 0, writeTools = 0;
                // Provider iteration order drives tool registration order.
                foreach (var provider in _providers.Where(IsExposed))
                {
                    // Matching is by exact runtime type, so a subclass of an allowlisted write
                    // provider is not treated as a write provider.
                    var isWriteProvider = WriteProviderTypes.Contains(provider.GetType());
                    // A faulting provider must not fail the entire MCP registration;
                    // skip it so the remaining tool surface is still exposed.
                    IEnumerable<AITool> tools;
                    try
                    {
                        // Only the GetTools call is guarded; an exception while enumerating a
                        // lazily produced sequence in the loop below is not caught here.
                        tools = provider.GetTools();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Tool provider {Provider} threw from GetTools(); skipping", provider.Name);
                        continue;
                    }

                    foreach (var aiTool in tools)
                    {
                        // Null entries fail this pattern test as well and are logged as "<null>".
                        if (aiTool is not AIFunction aiFunction)
                        {
                            _logger.LogWarning(
                                "Tool from provider {Provider} is not an AIFunction ({Type}); skipping",
                                provider.Name, aiTool?.GetType().FullName ?? "<null>");
                            skipped++;
                            continue;
                        }

                        // The wrapped function is what gets registered, so its name, which the
                        // duplicate check below relies on, is the wrapper's.
                        var mcpFunction = Wrap(aiFunction);
                        var tool = isWriteProvider
                            ? McpServerTool.Create(mcpFunction, new McpServerToolCreateOptions { Metadata = writeMetadata! })
                            : McpServerTool.Create(mcpFunction);
                        // Duplicate names are resolved first-come by provider order, so reordering
                        // provider registrations can change which tool is exposed.
                        if (collection.TryAdd(tool))
                        {
                            added++;
                            if (isWriteProvider) writeTools++;
                        }
                        else
                        {
                            _logger.LogWarning(
                                "Duplicate MCP tool name '{Name}' from provider {Provider}; kept first registration",
                                mcpFunction.Name, provider.Name);
                            skipped++;
                        }
                    }
                }

                // Assigned back because a fresh collection may have been created above when none
                // existed.
                options.ToolCollection = collection;
                _logger.LogInformation(
                    "Atlas MCP server registered {Added} tool(s), of which {WriteTools} write tool(s) {WriteGate} (skipped {Skipped})",
                    added,
                    writeTools,
                    authEnabled ? "gated by the McpWriteAccess policy" : "UNGATED because Auth:Enabled is false",
                    skipped);
            }

            /// <summary>
            /// Whether a provider's tools are exposed over MCP: an explicit read
            /// or write allowlist entry, or a skill or agent tool provider.
            /// </summary>
            private static bool IsExposed(IToolProvider provider)
                => ReadProviderTypes.Contains(provider.GetType())
                   || WriteProviderTypes.Contains(provider.GetType())
                   || provider is SkillToolProvider
                   || provider is AgentToolProvider;

            /// <summary>
            /// Layers the MCP wrappers over a tool: error surfacing always, and
            /// the acting-user execution context when the optional setter is
            /// available.
            /// </summary>
            private AIFunction Wrap(AIFunction aiFunction)
            {
                // The error wrapper is applied first and so sits innermost; the acting-user
                // context is set outside it, before the error-surfacing layer runs.
                var function = McpErrorSurfacingWrapper.Wrap(aiFunction);
                // Without an execution-context setter, tools run with no acting-user context at
                // all.
                return _executionContextSetter is null
                    ? function
                    : McpActingUserContextWrapper.Wrap(function, _httpContextAccessor, _executionContextSetter);
            }
        }
    }
