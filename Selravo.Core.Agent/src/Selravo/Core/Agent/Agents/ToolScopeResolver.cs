using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Resolves CCDF tools-list specs into the concrete <see cref="AITool"/> instances the runner
/// will hand to <c>ChatClientAgent</c>. Pure data manipulation — no I/O. Testable without
/// constructing a real <see cref="IChatClient"/>.
/// </summary>
/// <remarks>
/// <para>Two entry-point shapes:</para>
/// <list type="bullet">
///   <item><description>Bareword provider name (e.g. <c>filesystem</c>, <c>cli</c>) — wildcard for every tool the provider advertises.</description></item>
///   <item><description>Scoped <c>provider:tool</c> (e.g. <c>filesystem:Write</c>) — a single named tool grant.</description></item>
/// </list>
/// <para>Special case: <c>mcp:*</c>, <c>mcp:&lt;server&gt;</c> and <c>mcp:&lt;server&gt;:&lt;tool&gt;</c>
/// select tools of the <c>mcp</c> provider by their <c>mcp__&lt;server&gt;__</c> name prefix.</para>
/// <para>Always-available providers (currently only the AIP <c>cli</c> provider) are
/// appended after tools-list resolution — the tools-list cannot remove them.</para>
/// </remarks>
public static class ToolScopeResolver
{
    private const string McpPrefix = "mcp";

    /// <summary>
    /// Resolve the supplied tools-list against a set of <see cref="IToolProvider"/> instances,
    /// optionally filtered by the AOAI role claim of an executing user.
    /// </summary>
    /// <param name="toolSpecs">CCDF tools-list (bareword and/or scoped). May be <c>null</c> or empty,
    /// which signals "no per-agent scoping; give the agent every tool the providers expose".</param>
    /// <param name="providers">Provider pool to resolve against.</param>
    /// <param name="executionContext">
    /// Optional AOAI execution context. When it carries an acting user, only providers whose
    /// <see cref="IToolProvider.RequiredRole"/> is <c>null</c> or present in
    /// <see cref="IAgentExecutionContext.Roles"/> are eligible — the admin filter runs
    /// <i>before</i> tools-list resolution so admin-only tools never appear in the
    /// returned list for a non-admin user.
    /// </param>
    public static List<AITool> Resolve(
        List<string>? toolSpecs,
        IEnumerable<IToolProvider> providers,
        IAgentExecutionContext? executionContext = null)
    {
        // The role filter runs first, so every later branch (wildcard, scoped, MCP and
        // always-available) only sees eligible providers; a provider the user lacks the role for
        // can never leak back in through the always-available append.
        var province = FilterByRequiredRole(providers, executionContext).ToList();

        // A null or empty list means no scoping, and always-available tools need no separate
        // append here because every eligible provider's tools are already included.
        if (toolSpecs is null || toolSpecs.Count == 0)
        {
            // No scoping — give the agent every tool every eligible provider exposes.
            return province
                .SelectMany(p => p.GetTools())
                .ToList();
        }

        // Duplicates are not removed for list specs: listing both "filesystem" and
        // "filesystem:Write" adds Write twice.
        var matched = new List<AITool>();

        foreach (string spec in toolSpecs)
        {
            // MCP specs must be claimed before the generic colon split, otherwise
            // "mcp:server:tool" would look up a tool literally named "server:tool" in the mcp
            // provider and match nothing.
            if (TryResolveMcpSpec(spec, province, out var mcpMatches))
            {
                matched.AddRange(mcpMatches);
                continue;
            }

            // Only the first colon splits provider from tool, so "a:b:c" looks for a tool named
            // "b:c" in provider "a".
            int colonIndex = spec.IndexOf(':');
            if (colonIndex < 0)
            {
                // Bareword provider name → wildcard for that provider.
                var provider = province.FirstOrDefault(p =>
                    p.Name.Equals(spec, StringComparison.OrdinalIgnoreCase));
                if (provider is not null)
                {
                    matched.AddRange(provider.GetTools());
                }
                // An unknown provider name is skipped silently rather than failing the whole
                // resolution.
                continue;
            }

            // Scoped provider:tool spec.
            string providerName = spec[..colonIndex];
            string toolName = spec[(colonIndex + 1)..];

            var targetProvider = province.FirstOrDefault(p =>
                p.Name.Equals(providerName, StringComparison.OrdinalIgnoreCase));
            // A scoped spec naming a provider that is absent or filtered out by role contributes
            // nothing.
            if (targetProvider is null) continue;

            var tool = targetProvider.GetTools()
                .FirstOrDefault(t => t.Name.Equals(toolName, StringComparison.OrdinalIgnoreCase));
            if (tool is not null)
            {
                matched.Add(tool);
            }
        }

        // Always-available providers append after tools-list resolution.
        foreach (var provider in province.Where(p => p.AlwaysAvailable))
        {
            // Name comparison is case-insensitive, so a tool the list already granted under any
            // casing is not appended a second time.
            foreach (var tool in provider.GetTools())
            {
                // Skip if already present (author may have included it explicitly).
                if (!matched.Any(t => t.Name.Equals(tool.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    matched.Add(tool);
                }
            }
        }

        return matched;
    }

    /// <summary>
    /// Filters the provider pool by the <see cref="IToolProvider.RequiredRole"/> admin gate
    /// using the supplied AOAI execution context. Exposed for unit-testability and for
    /// callers that need to compute the eligible pool independently of the full
    /// <see cref="Resolve"/> call (e.g. the MCP tools-list dispatch path).
    /// </summary>
    /// <remarks>
    /// When <paramref name="executionContext"/> is <c>null</c> or carries no
    /// <see cref="IAgentExecutionContext.ActingUser"/> (non-AOAI caller — TUI,
    /// handler-loop, another plugin's internal code path), the entire pool is returned
    /// unchanged.
    /// </remarks>
    internal static IEnumerable<IToolProvider> FilterByRequiredRole(
        IEnumerable<IToolProvider> providers,
        IAgentExecutionContext? executionContext)
    {
        // With no acting user the filter is inert and the pool passes through unchanged, even for
        // providers that set a RequiredRole.
        if (executionContext?.ActingUser is null)
        {
            return providers;
        }

        var roles = executionContext.Roles;
        // Role matching is ordinal and case-sensitive, unlike the case-insensitive provider and
        // tool name matching.
        return providers.Where(p => p.RequiredRole is null
            || roles.Contains(p.RequiredRole, StringComparer.Ordinal));
    }

    /// <summary>
    /// MCP uses a three-segment shape — <c>mcp:&lt;server&gt;:&lt;tool&gt;</c> — that does not
    /// fit the generic two-segment <c>provider:tool</c> scoped form. mcp:* and
    /// mcp:&lt;server&gt;:&lt;tool&gt; are claimed before the generic split so the third
    /// segment does not land in the tool-name slot.
    /// </summary>
    private static bool TryResolveMcpSpec(
        string spec,
        List<IToolProvider> providers,
        out IEnumerable<AITool> matched)
    {
        matched = Array.Empty<AITool>();

        int firstColon = spec.IndexOf(':');
        if (firstColon < 0)
        {
            return false;
        }

        string head = spec[..firstColon];
        if (!head.Equals(McpPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string rest = spec[(firstColon + 1)..];

        // An empty or whitespace remainder ("mcp:" or "mcp: ") is treated the same as "mcp:*".
        if (string.IsNullOrWhiteSpace(rest) || rest.Trim() == "*")
        {
            // mcp:* — every tool registered by an MCP provider.
            matched = EnumerateMcpProviderTools(providers);
            // Returning true marks the spec as handled even when no MCP provider exists, so it
            // never falls through to the generic path.
            return true;
        }

        // mcp:<server>:<tool> — first split tells server from the remainder; the remainder
        // is the bare tool name AITool already exposes. Compare AITool.Name against the
        // server prefix "mcp__<server>__".
        int secondColon = rest.IndexOf(':');
        string server;
        string? toolName;
        if (secondColon < 0)
        {
            server = rest;
            toolName = null;
        }
        else
        {
            server = rest[..secondColon];
            toolName = rest[(secondColon + 1)..];
        }

        var allMcpTools = EnumerateMcpProviderTools(providers).ToList();
        // For example server "git" gives prefix "mcp__git__", and "mcp:git:status" matches the
        // tool named "mcp__git__status".
        string serverPrefix = "mcp__" + server + "__";

        if (toolName is null)
        {
            // Prefix matching includes the trailing "__", so server "git" does not also select
            // tools of a server named "github".
            matched = allMcpTools
                .Where(t => t.Name.StartsWith(serverPrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        else
        {
            string fullName = serverPrefix + toolName;
            matched = allMcpTools
                .Where(t => t.Name.Equals(fullName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // A recognised MCP spec always returns true, even with zero matches, so a typo yields no
        // tools rather than a generic lookup.
        return true;
    }

    private static IEnumerable<AITool> EnumerateMcpProviderTools(List<IToolProvider> providers)
    {
        foreach (var provider in providers)
        {
            // Only providers named "mcp" are searched; other providers never contribute to MCP
            // specs.
            if (!provider.Name.Equals(McpPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            foreach (var tool in provider.GetTools())
            {
                yield return tool;
            }
        }
    }
}
