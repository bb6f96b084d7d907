namespace Selravo.Atlas.Infrastructure.Agent;

using System.Runtime.CompilerServices;
using Selravo.Core.Agent.Abstractions;

/// <summary>
/// Raised when an agent operation needs a branch but the chat's execution context has none.
/// </summary>
/// <remarks>
/// The message tells the agent what to do, not just that something failed: it has to ask
/// the user for the branch and then activate it with UseBranch.
/// </remarks>
public sealed class BranchNotInScopeException : InvalidOperationException
{
    public BranchNotInScopeException()
        : base(
            "ERROR: no branch is in scope, so this operation was refused. Ask the operator " +
            "which branch to work on: call ListBranches, show them the numbered list exactly as " +
            "it comes back, and wait for them to reply with a number. Then call UseBranch with " +
            "that number and repeat this operation. Do not pick a branch yourself, and if you are " +
            "carrying out a delegated task, stop and report that the operator must pick a branch. " +
            "Without those tools, ask the operator to select a branch on a Domain, Library, " +
            "Catalog, Agents or Skills page.")
    {
    }
}

/// <summary>
/// Extension for operations that cannot run without a branch; the check lives here so every caller
/// fails with the same agent-facing instructions.
/// </summary>
internal static class AgentBranchScope
{
    /// <summary>
    /// A null, empty or whitespace-only branch counts as missing and throws; otherwise the branch
    /// is returned as it stands.
    /// </summary>
    public static string RequireBranch(this IAgentExecutionContext executionContext) =>
        string.IsNullOrWhiteSpace(executionContext.Branch)
            ? throw new BranchNotInScopeException()
            : executionContext.Branch;
}
