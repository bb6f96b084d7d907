using Microsoft.Extensions.AI;
using System.Collections.Generic;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Mcp;

namespace Selravo.Core.Agent.Tools;

/// <summary>
/// <see cref="IToolProvider"/> that exposes the tools of every connected external MCP server
/// (agent milestone 13) to the agent's tool assembly. Each tool is surfaced under a prefixed name
/// so it can never collide with, or share the calling identity of, an in-process tool:
///
/// <code>mcp__&lt;server&gt;__&lt;tool&gt;</code>
///
/// <see cref="ToolResultTruncatingFunction"/> and the embedded-SQL SQL guard operate on
/// <see cref="AITool"/> and delegate-invocation and are unchanged.
/// </summary>
public sealed class McpClientToolProvider : IToolProvider
{
    /// <summary>Segment separator for prefixed external tool names (note two underscores).</summary>
    public const string Separator = "__";

    /// <summary>Prefix marking a tool name as belonging to an external MCP server.</summary>
    public const string Prefix = "mcp" + Separator; // "mcp__"

    /// <summary>
    /// The registry is the only source of tools. This provider adds no tools, names or filters of
    /// its own.
    /// </summary>
    private readonly McpClientRegistry _registry;

    /// <summary>Creates a provider over the given registry of connected external servers.</summary>
    public McpClientToolProvider(McpClientRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>Stable workload-specific provider name (distinct from <c>"InMemory"</c>).</summary>
    public string Name => "mcp";

    /// <summary>
    /// Exposes every tool the <see cref="McpClientRegistry"/> holds, under its
    /// <c>mcp__&lt;server&gt;__&lt;tool&gt;</c> name.
    /// </summary>
    public IEnumerable<AITool> GetTools()
    {
        // The registry key is discarded and each tool is yielded exactly as the registry holds it,
        // so any mcp__ name comes with the tool and is not applied here.
        foreach ((string _, AITool tool) in _registry.GetAllTools())
            yield return tool;
    }
}
