using System.Linq;
using System.Collections.Generic;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// The single definition of the agent display order, shared by its callers so they cannot drift.
/// </summary>
public static class AgentOrdering
{
    /// <summary>
    /// By <c>displayOrder</c> ascending, then alphabetically by name.
    /// </summary>
    public static IOrderedEnumerable<AgentManifest> InDisplayOrder(this IEnumerable<AgentManifest> agents)
        => agents.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase);
}
