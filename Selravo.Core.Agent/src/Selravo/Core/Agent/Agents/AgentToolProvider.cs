using System.ComponentModel;

using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

using Microsoft.Extensions.AI;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Exposes the agent registry to the model, so an agent can discover the other agents it could
/// hand work to without the user first naming one.
/// </summary>
public class AgentToolProvider : IToolProvider
{
    /// <summary>
    /// The exported name of <see cref="ListAgents"/>.
    /// </summary>
    public const string ListAgentsToolName = "ListAgents";

    private readonly IAgentRegistry _registry;
    private readonly IServiceProvider _services;
    private readonly IAgentExecutionContext? _executionContext;

    /// <summary>
    /// <paramref name="executionContext"/> is optional so the provider still constructs outside a
    /// run.
    /// </summary>
    public AgentToolProvider(IAgentRegistry registry, IServiceProvider services,
        IAgentExecutionContext? executionContext = null)
    {
        _registry = registry;
        _services = services;
        _executionContext = executionContext;
    }

    /// <inheritdoc />
    public string Name => "AgentToolProvider";

    /// <inheritdoc />
    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(this.ListAgents, ListAgentsToolName);
        yield return AIFunctionFactory.Create(this.GetAgent, "GetAgent");
        yield return AIFunctionFactory.Create(this.ListToolProviders, "ListToolProviders");
    }

    [Description("List the agents available in this product. Pass an empty string to list ALL agents, or keywords to filter by name/description.")]
    private string ListAgents(
        [Description("Keywords to filter agents by name/description. Pass empty string to list all agents.")] string query = "")
    {
        // DISPLAY order first, then the keyword filter. A tie keeps display order: OrderByDescending is stable.
        IEnumerable<AgentManifest> all = AgentOrdering.InDisplayOrder(_registry.GetAvailableAgents());

        if (!string.IsNullOrWhiteSpace(query))
        {
            // Splitting on single spaces with RemoveEmptyEntries means runs of spaces yield no
            // empty terms; tabs and other whitespace are not separators, so "a\tb" stays one term.
            var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // An agent is kept when any term hits its name or description, then ranked by how many
            // terms hit the name alone. For query "deploy review", an agent named "deploy-review"
            // scores 2 and sorts above one matching only in its description, which scores 0.
            all = all
                .Where(a => terms.Any(t =>
                    a.Name.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                    a.Description.Contains(t, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(a => terms.Count(t => a.Name.Contains(t, StringComparison.OrdinalIgnoreCase)));
        }

        // Materialized once so the empty check and the join do not re-run the ordering and filter.
        var results = all.ToList();
        if (results.Count == 0)
            return "No agents found matching the query.";

        return string.Join("\n", results.Select(a => $"- **{a.Name}**: {a.Description}{(a.IsUserDefined ? " [user-defined]" : "")}"));
    }

    [Description("Load one agent's full definition: its description, model, tool scope, and complete instructions.")]
    private string GetAgent(
        [Description("The exact agent name to load")] string agentName)
    {
        var agent = _registry.LoadAgent(agentName);
        if (agent is null)
            return $"Agent '{agentName}' not found.";

        var sb = new System.Text.StringBuilder();
        sb.Append("# Agent: ").Append(agent.Name).Append("\n\n");
        sb.Append(agent.Description).Append("\n\n");
        sb.Append("**Model:** ").Append(agent.Model).Append('\n');
        // A null or empty tool list both mean unscoped, so an agent scoped to no tools still
        // prints as unscoped here.
        sb.Append("**Tools:** ").Append(agent.Tools is { Count: > 0 }
            ? string.Join(", ", agent.Tools)
            : "(not scoped - every tool this host registers)").Append('\n');
        // The effective cap is shown even when unset, and the "(default)" marker tells the model
        // the number was not chosen for this agent.
        sb.Append("**Max tool rounds:** ").Append(agent.EffectiveMaxToolRounds);
        if (agent.MaxToolRounds is null) sb.Append(" (default)");
        sb.Append('\n');
        sb.Append("**User-defined:** ").Append(agent.IsUserDefined ? "yes" : "no").Append("\n\n");
        sb.Append(agent.Body ?? string.Empty);
        return sb.ToString();
    }

    [Description("List the tool providers registered in this product and the tools within each. Use the listed specs verbatim in an agent's tools list. The full catalog is large, so pass keywords to list only the providers whose name or tool names match.")]
    private string ListToolProviders(
        [Description("Keywords to filter by provider or tool name. Pass empty string to list every provider.")] string query = "")
    {
        // Filtered by what THIS caller may reach even while just browsing: an agent shown a tool
        // in ListToolProviders would try to use it.
        var providers = ToolScopeResolver.FilterByRequiredRole(
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                    .GetServices<IToolProvider>(_services),
                _executionContext)
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Reached both when nothing is registered and when the role filter removes every provider,
        // and the message is the same for either.
        if (providers.Count == 0)
            return "No tool providers are registered.";

        // A provider stays only when it matches OUTRIGHT - its own name or at least one of its
        // tool names. The test is deliberately the same shape as the agent listing above.
        var terms = string.IsNullOrWhiteSpace(query)
            ? Array.Empty<string>()
            : query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length > 0)
        {
            // GetTools is called again for each term during filtering and once more for display,
            // so a provider's tool list is built several times per call.
            providers = providers
                .Where(p => terms.Any(t =>
                    p.Name.Contains(t, StringComparison.OrdinalIgnoreCase)
                    || p.GetTools().Any(tool => tool.Name.Contains(t, StringComparison.OrdinalIgnoreCase))))
                .ToList();
            // Only checked when terms were given; with no query the unfiltered list is known to be
            // non-empty from the check above.
            if (providers.Count == 0)
                return "No tool providers found matching the query.";
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("Name a provider on its own to grant an agent every tool in it, ")
          .Append("or use a listed `Provider:Tool` spec to grant just that one.\n");

        foreach (var provider in providers)
        {
            sb.Append("\n- **").Append(provider.Name).Append("**\n");

            // DISPLAY names, not raw tool names, because the spec is the friendly form.
            var tools = provider.GetTools()
                .Select(t => new { Name = ToolCatalogNaming.ToFriendlyToolName(provider.Name, t.Name), t.Description })
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A provider with no tools is still listed, since naming the provider alone remains a
            // valid scope spec.
            if (tools.Count == 0)
            {
                sb.Append("  - (no tools)\n");
                continue;
            }

            foreach (var tool in tools)
            {
                // The spec is written as provider name, a colon, then the friendly tool name,
                // which is the form CreateAgent and UpdateAgent are told to accept.
                sb.Append("  - `").Append(provider.Name).Append(':').Append(tool.Name).Append('`');
                if (!string.IsNullOrWhiteSpace(tool.Description))
                    sb.Append(": ").Append(tool.Description);
                sb.Append('\n');
            }
        }

        // Every line ends in a newline, so the trailing one is trimmed to keep the reply free of a
        // blank tail.
        return sb.ToString().TrimEnd('\n');
    }
}
