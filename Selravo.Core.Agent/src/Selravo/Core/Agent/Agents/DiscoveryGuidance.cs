namespace Selravo.Core.Agent.Agents;

using Microsoft.Extensions.AI;
using System.Text;

/// <summary>
/// The "skills and agents are extensible" paragraph, rendered from the agent's own
/// tool list. It belongs on the products, not in each persona prompt.
///
/// Keyed off the discovery tools the agent actually has, so a persona with no built-in
/// ones is not told to look for something it can't find.
/// </summary>
internal static class DiscoveryGuidance
{
    /// <summary>
    /// Markdown for the system prompt, or null when neither discovery tool is present.
    /// </summary>
    public static string Render(IEnumerable<AITool> tools)
    {
        // Case-insensitive set, so "listskills" and "ListSkills" both count as the discovery tool.
        var names = tools.Select(t => t.Name)
                         .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var hasSkills = names.Contains("ListSkills");
        var hasAgents = names.Contains("ListAgents");

        // Returns null despite the non-nullable string return type; callers must check before
        // appending.
        if (!hasSkills && !hasAgents) return null;

        // The last arm is reached only when hasAgents alone is true, because the both-false case
        // has already returned.
        var what = (hasSkills, hasAgents) switch
        {
            (true, true) => ("Skills and agents", "skills (procedures) and agents (personas)"),
            (true, _) => ("Skills", "skills (procedures)"),
            (_, _) => ("Agents", "agents (personas)"),
        };

        var sb = new StringBuilder();
        sb.Append("## ").Append(what.Item1).Append('\n');
        sb.Append("Users add their own ").Append(what.Item2).Append(" to this product, so your tool list is not the limit of what can be done here. ")
          .Append("Before you tell the user a request is out of scope, or that you have no tool for it:");

        if (hasSkills)
        {
            sb.Append("\n- Call ").Append("ListSkills").Append(". If a skill covers it, ");
            // Without GetSkill the agent can only name the skill, so it is not told to fetch one
            // it cannot read.
            sb.Append(names.Contains("GetSkill")
                ? "call GetSkill and follow it."
                : "tell the user which one.");
        }

        if (hasAgents)
        {
            sb.Append("\n- Call ").Append("ListAgents").Append(". If an agent covers it, say which one the user should pick, or delegate to it if you can.");
        }

        return sb.ToString();
    }
}
