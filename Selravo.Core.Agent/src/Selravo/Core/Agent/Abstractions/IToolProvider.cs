using Microsoft.Extensions.AI;

namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// A provider of tools and resources for an agent.
/// </summary>
/// <remarks>
/// <para>Providers supply the tools that agents can use, such as file system access,
/// CLI tools, search capabilities, and more. Each provider groups related tools
/// under a common name for scoping purposes.</para>
///
/// <para><b>Scoping:</b> Agent manifests can specify which tools they need using:</para>
/// <list type="bullet">
///   <item><description><c>"provider"</c> — grants ALL tools from that provider (e.g., "filesystem")</description></item>
///   <item><description><c>"provider:tool"</c> — grants a SPECIFIC tool (e.g., "filesystem:Write")</description></item>
/// </list>
///
/// <para><b>Example:</b> An agent with taskTools:</para>
/// <code>
/// taskTools:
///   - filesystem     # All filesystem tools
///   - search:web     # Only web search
/// </code>
///
/// <para><b>MCP providers:</b> MCP servers can be registered as providers,
/// and their tools are available as <c>mcp:server:tool</c>, <c>mcp:server</c> for one server,
/// or <c>mcp:*</c> for all of them.</para>
/// </remarks>
public interface IToolProvider
{
    /// <summary>
    /// Gets the provider name for scoping (e.g., "filesystem", "cli", "clientui").
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the tools provided by this provider.
    /// </summary>
    IEnumerable<AITool> GetTools();

    /// <summary>
    /// AOAI <c>requiredRoles</c> admin filter.
    /// </summary>
    /// <remarks>
    /// When non-null, the tools-list resolver (
    /// <see cref="Selravo.Core.Agent.Agents.ToolScopeResolver.Resolve"/>) only includes this
    /// provider's tools for an invocation when the supplied
    /// <see cref="IAgentExecutionContext.ActingUser"/> carries the same role claim. For non-AOAI
    /// callers (TUI, handler-loop, another plugin's internal code path) the resolver receives
    /// no user / no roles and the filter is inert.
    /// When null, the provider contributes its tools regardless of caller identity — the
    /// pre-filter behaviour.
    /// </remarks>
    string? RequiredRole => null;

    /// <summary>
    /// Boolean short-circuit for advertising this provider unconditionally.
    /// </summary>
    /// <remarks>
    /// When <see langword="true"/>, the resolver appends this provider's tools to the
    /// resolved set even when the calling agent's <c>Tools: [...]</c> allow-list does not
    /// mention it. Use only for providers that represent a fundamental affordance the
    /// model must always have — currently only the AIP <c>cli</c> provider. Defaults to
    /// <see langword="false"/>.
    /// </remarks>
    bool AlwaysAvailable => false;
}
