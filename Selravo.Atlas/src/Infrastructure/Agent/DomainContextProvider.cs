/*
 * Builds the "Current Context" prompt fragment from the agent's parameters. If a branch is given,
 * it is stated directly, together with the domain when one is present. Otherwise the optional
 * resolver works out a branch from the session id, and the fragment reports a chosen or only
 * branch or tells the agent how to get one picked. When there is nothing to say, no fragment is
 * returned.
 */
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Provides context about the current domain and branch from assistant parameters.
/// </summary>
public class DomainContextProvider : IContextProvider
{
    /// <summary>
    /// When this is null, parameters without a branch produce no fragment at all.
    /// </summary>
    private readonly AgentBranchResolver? _branchResolver;

    public DomainContextProvider(AgentBranchResolver? branchResolver = null)
    {
        _branchResolver = branchResolver;
    }

    public async Task<IEnumerable<ContextFragment>> GetContextAsync(IDictionary<string, string> parameters, CancellationToken ct = default)
    {
        // A missing key leaves null, so the IsNullOrEmpty checks below treat missing and empty
        // values alike.
        parameters.TryGetValue("branch", out var branch);
        parameters.TryGetValue("domain", out var domain);

        if (!string.IsNullOrEmpty(branch) && !string.IsNullOrEmpty(domain))
        {
            return [new ContextFragment(
                "Current Context",
                $"You are working on branch **{branch}** in domain **{domain}**. " +
                $"All ontology and instance map operations should target this branch and domain unless the user specifies otherwise.")];
        }

        // A domain given without a branch is ignored: control falls through to the resolver.
        if (!string.IsNullOrEmpty(branch))
        {
            return [new ContextFragment(
                "Current Context",
                $"You are working on branch **{branch}**. No domain is currently in scope.")];
        }

        if (_branchResolver is null)
        {
            return [];
        }

        // The session id comes from the "_sessionId" parameter and is null when that key is
        // absent.
        var sessionId = parameters.TryGetValue("_sessionId", out var id) ? id : null;
        var resolution = await _branchResolver.ResolveAsync(sessionId, ct);

        // Case order matters. Chosen and OnlyBranch are tested first, so GoneChoice is reported
        // only under another source, and BranchCount only when nothing was gone. For example,
        // three branches with no pick give "this repository has 3 branches"; with a count of 1 or
        // 0 and no other match, the result is null.
        string? instruction = resolution switch
        {
            null => null,
            { Source: AgentBranchSource.Chosen } => $"You are working on branch **{resolution.Branch}**, which the operator chose earlier in this conversation. No domain is currently in scope.",
            { Source: AgentBranchSource.OnlyBranch } => $"You are working on branch **{resolution.Branch}**, the only branch in this repository. No domain is currently in scope.",
            { GoneChoice: { } gone } =>
                $"The branch the operator chose earlier in this conversation, '{gone}', no longer exists, so no branch is in " +
                $"scope. {PickBranch}",
            { BranchCount: > 1 } =>
                $"No branch is in scope, and this repository has {resolution.BranchCount} branches. {PickBranch}",
            _ => null,
        };

        // A null instruction yields an empty sequence rather than an empty fragment.
        return instruction is null
            ? []
            : [new ContextFragment("Current Context", instruction)];
    }

    /// <summary>
    /// How to put a branch in scope when there is more than one to choose
    /// from. The branch tools are named only for an agent that has them, so
    /// an agent without them is told to ask for a page instead.
    /// </summary>
    private const string PickBranch =
        "Before anything that needs a branch, ask the operator to pick one: " +
        "if you have ListBranches and UseBranch, call ListBranches, show the numbered list and wait for them to " +
        "reply with a number, then call UseBranch with it; otherwise ask them to select a branch on a " +
        "Domain, Library, Catalog, Agents or Skills page. If you are carrying out a delegated task, " +
        "do not pick: report that a branch is needed.";
}
