/*
 * Lists the domains on the session's branch for an agent, reading them directly through
 * BranchScopedDomainReader rather than MediatR and formatting one markdown line per domain.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Selravo.Atlas.Infrastructure.McpTools;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Provides agent tools for domain operations: listing domains.
/// </summary>
public class DomainToolProvider(
    IAgentExecutionContext executionContext,
    BranchScopedDomainReader domainReader) : IToolProvider
{
    public string Name => nameof(DomainToolProvider);

    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(ListDomains);
    }

    [Description("""
        List all domains available on the current session branch. Returns each domain's name,
        whether it has an ontology defined, and its description.
        """)]
    private async Task<string> ListDomains()
    {
        // Materialised once so the same list is both counted and formatted.
        var domains = (await domainReader.GetDomainsAsync(ResolveBranch())).ToList();

        if (domains.Count == 0)
            return "No domains found.";

        // Example: a domain "plant" with an ontology and description "Packaging line" becomes "-
        // **plant** (ontology: yes): Packaging line"; a null or whitespace description drops the
        // suffix.
        return string.Join("\n", domains.Select(d =>
            $"- **{d.Name}** (ontology: {(d.HasOntology ? "yes" : "no")})"
            + (string.IsNullOrWhiteSpace(d.Description) ? "" : $": {d.Description}")));
    }

    /// <summary>
    /// Same branch resolution as the lifecycle tools, so both providers see the same branch.
    /// </summary>
    private string ResolveBranch()
        => AgentBranchScope.RequireBranch(executionContext);
}
