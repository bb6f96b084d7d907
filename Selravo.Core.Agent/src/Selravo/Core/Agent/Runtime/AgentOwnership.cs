using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Decides whether the acting user may see a resource with a given owner.
/// </summary>
internal static class AgentOwnership
{
    /// <summary>
    /// Owners are compared exactly and case-sensitively, so "Alice" and "alice" count as different
    /// users.
    /// </summary>
    public static bool CanAccess(this IAgentExecutionContext context, string? owner)
    {
        var actingUser = context.ActingUser;

        // No acting user is treated as unscoped rather than rejected.
        if (actingUser is null)
            return true;

        // A resource with no recorded owner stays visible.
        if (owner is null)
            return true;

        return string.Equals(owner, actingUser, StringComparison.Ordinal);
    }
}
