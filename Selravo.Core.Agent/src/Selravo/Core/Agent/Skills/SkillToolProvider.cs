using System.ComponentModel;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Core.Agent.Skills;

/// <summary>
/// Provides the `ListSkills` and `GetSkill` tools.
/// </summary>
public class SkillToolProvider : IToolProvider
{
    /// <summary>
    /// The name of the skill-registry enumeration tool. This lets a caller recognize, by name alone,
    /// an AITool that carries no descriptor.
    /// </summary>
    public const string ListSkillsToolName = "ListSkills";

    /// <summary>
    /// The name of the skill-load tool. This lets a caller recognize, by name alone, an AITool that
    /// carries no descriptor.
    /// </summary>
    public const string GetSkillToolName = "GetSkill";

    private readonly ISkillRegistry _registry;

    public SkillToolProvider(ISkillRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// The tool descriptions come from the Description attributes on the methods, since null is
    /// passed here.
    /// </summary>
    public string Name => nameof(SkillToolProvider);

    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(
            ListSkills,
            name: ListSkillsToolName,
            description: null,
            serializerOptions: null);

        yield return AIFunctionFactory.Create(
            GetSkill,
            name: GetSkillToolName,
            description: null,
            serializerOptions: null);
    }

    [Description("List the available skills. Pass an empty string to list ALL skills, or provide keywords to filter by name/description.")]
    private string ListSkills(
        [Description("Keywords to filter skills by name/description. Pass empty string to list all skills.")]
        string query = "")
    {
        var results = _registry.SearchSkills(query);
        // An empty query returns every skill, so this message means either no match or an empty
        // registry.
        if (!results.Any())
            return "No skills found matching the query.";

        // Each skill is printed as one markdown bullet; skills a person can call get a
        // "[user-invocable]" suffix.
        return string.Join("\n", results.Select(s =>
            $"- **{s.Name}**: {s.Description}" + (s.UserInvocable ? " [user-invocable]" : "")));
    }

    [Description("Load the full instructions for a specific skill. Call this before executing a skill to understand its inputs, outputs, and steps.")]
    private string GetSkill(
        [Description("The exact skill name to load")]
        string skillName)
    {
        var manifest = _registry.LoadSkill(skillName);
        if (manifest is null)
            return $"Skill '{skillName}' not found.";

        var result = $"# Skill: {manifest.Name}\n\n{manifest.Body}";
        // A null list and an empty list both print no tools line, so the model cannot tell "no
        // restriction" from "no tools allowed" here.
        if (manifest.AllowedTools is { Count: > 0 })
            result += $"\n\n**Allowed tools:** {string.Join(", ", manifest.AllowedTools)}";

        return result;
    }
}
