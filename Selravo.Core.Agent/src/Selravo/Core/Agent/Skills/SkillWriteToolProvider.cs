/*
 * Exposes CreateSkill and UpdateSkill as AI functions that forward the model's arguments to
 * SkillAuthoringService and turn its result into a plain message. Failures come back as the error
 * message text, not as exceptions, so the model can read and react to them. The explicit
 * description arguments are null, so the tool and parameter descriptions the model sees come from
 * the Description attributes.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Api;

namespace Selravo.Core.Agent.Skills;

/// <summary>
/// Provides the `CreateSkill` and `UpdateSkill` tools, which let an administrator-role agent
/// create and edit user-defined skills.
/// </summary>
public class SkillWriteToolProvider : IToolProvider
{
    /// <summary>
    /// A role string exposed to whatever consumes this provider; nothing in this class checks it.
    /// </summary>
    public string? RequiredRole => "pulse:administrator";

    private readonly SkillAuthoringService _authoring;

    public SkillWriteToolProvider(SkillAuthoringService authoring)
    {
        _authoring = authoring;
    }

    public string Name => nameof(SkillWriteToolProvider);

    public IEnumerable<AITool> GetTools()
    {
        // Both tools are yielded lazily, so a new AIFunction is built on every enumeration of
        // GetTools.
        yield return AIFunctionFactory.Create(
            CreateSkill,
            name: "CreateSkill",
            description: null,
            serializerOptions: null);

        yield return AIFunctionFactory.Create(
            UpdateSkill,
            name: "UpdateSkill",
            description: null,
            serializerOptions: null);
    }

    [Description("Create a new user-defined skill. The name is the skill's directory and cannot be changed later.")]
    private async Task<string> CreateSkill(
        [Description("Skill name: lowercase letters, numbers and hyphens only. Becomes the skill's directory name and cannot be changed later.")]
        string name,
        [Description("One line on what this skill does and when to reach for it. This is what shows up in skill discovery, so write it for someone deciding whether to load it.")]
        string description,
        [Description("The skill's instructions, as markdown - the steps an agent follows once it loads this skill.")]
        string instructions,
        [Description("Whether a person can invoke this skill directly by name.")]
        bool userInvocable = true,
        [Description("Whether an agent may choose this skill on its own, without being asked.")]
        bool modelInvocable = true,
        [Description("Whether this skill runs in an isolated context rather than the caller's.")]
        bool forkContext = false)
    {
        // This method checks none of the arguments and passes each of them through unchanged.
        var result = await _authoring.CreateAsync(
            new CreateSkillRequest(name, description, instructions, userInvocable, modelInvocable, forkContext));

        // Success reports the name taken from the returned manifest rather than the name the model
        // passed in.
        return result.IsSuccess
            ? $"Created skill '{result.Value.Manifest.Name}'. It is discoverable now - no restart."
            : result.Error!.Message;
    }

    [Description("Update a user-defined skill. Every field is optional - omit what should not change. Built-in skills cannot be updated.")]
    private async Task<string> UpdateSkill(
        [Description("The exact name of the user-defined skill to update.")]
        string skillName,
        [Description("Replacement one-line description. Omit to leave unchanged.")]
        string? description = null,
        [Description("Replacement instructions. Omit to leave unchanged.")]
        string? instructions = null,
        [Description("Whether a person can invoke this skill directly. Omit to leave unchanged.")]
        bool? userInvocable = null,
        [Description("Whether an agent may choose this skill on its own. Omit to leave unchanged.")]
        bool? modelInvocable = null,
        [Description("Whether this skill runs in an isolated context. Omit to leave unchanged.")]
        bool? forkContext = null,
        [Description("Restrict which tools are available while this skill runs, using the specs ListToolProviders reports. Omit to leave the restriction unchanged; an empty list allows no tools at all.")]
        string[]? allowedTools = null)
    {
        // A null allowedTools maps to the default, unset Optional, which leaves the restriction as
        // it is. Any array, even an empty one, becomes a set Optional holding a copied list, so
        // this tool never sends a set Optional holding null.
        var result = await _authoring.UpdateAsync(
            skillName,
            new UpdateSkillRequest(
                description,
                instructions,
                userInvocable,
                modelInvocable,
                forkContext,
                allowedTools is null ? default : Optional<List<string>>.Of(allowedTools.ToList())));

        // Success echoes the name the model passed in, not one taken from the result.
        return result.IsSuccess
            ? $"Updated skill '{skillName}'. The next invocation uses the new definition - no restart."
            : result.Error!.Message;
    }
}
