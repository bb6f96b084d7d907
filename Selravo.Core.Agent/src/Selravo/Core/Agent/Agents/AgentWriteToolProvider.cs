/*
 * Turns agent creation and editing into two functions a model can call. GetTools wraps the private
 * CreateAgent and UpdateAgent methods. Each one packs its arguments into a request record, awaits
 * the authoring service and returns plain text. On success that text is a sentence naming the
 * agent, and on failure it is the service's error message. The provider reports RequiredRole so
 * that callers such as ToolScopeResolver.FilterByRequiredRole can drop it for contexts that lack
 * that role.
 */
using System.ComponentModel;

using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Api;

using Microsoft.Extensions.AI;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Gives the model the ability to author agents.
/// </summary>
public class AgentWriteToolProvider : IToolProvider
{
    /// <summary>
    /// The provider checks none of the arguments itself; it passes them straight to this service
    /// and relays the outcome.
    /// </summary>
    private readonly AgentAuthoringService _authoring;

    /// <summary>Creates a new instance.</summary>
    public AgentWriteToolProvider(AgentAuthoringService authoring)
    {
        // Any rule or failure in creating or updating agents comes from this service, not from the
        // provider.
        _authoring = authoring;
    }

    /// <inheritdoc />
    public string Name => "AgentWriteToolProvider";

    /// <inheritdoc />
    // Creating and rewriting agents changes the product's own agent catalog, so these tools are
    // gated to administrators by role.
    public string? RequiredRole => "pulse:administrator";

    /// <inheritdoc />
    public IEnumerable<AITool> GetTools()
    {
        // The string given here is the function name the model calls. Renaming the C# method
        // leaves the exported name as it is.
        yield return AIFunctionFactory.Create(CreateAgent, "CreateAgent");
        yield return AIFunctionFactory.Create(UpdateAgent, "UpdateAgent");
    }

    /// <summary>
    /// This attribute text and each parameter's Description become the guidance the model sees, so
    /// editing them changes how the model fills in the arguments.
    /// </summary>
    [Description("Create a new user-defined agent. The name is fixed once created and cannot be changed. Call ListToolProviders first so the tools list names providers this host actually has.")]
    private async Task<string> CreateAgent(
        [Description("Agent name: lowercase letters, numbers and hyphens only. This is the identity callers select, and it cannot be changed later.")] string name,
        [Description("One or two sentences on when this agent should be used. Shown in the agent picker.")] string description,
        [Description("The agent's system prompt - the full instructions it runs under, as markdown.")] string instructions,
        [Description("Model handle, or 'default' to use the deployment default. Must be one this host's catalog offers.")] string model = "default",
        [Description("Lucide icon name for the picker, e.g. 'bot'.")] string icon = "bot",
        [Description("Hex color for the agent's avatar, e.g. '#31AEE4'.")] string color = "#31AEE4",
        [Description("Tool scope: provider names ('SkillToolProvider') or single tools ('SkillToolProvider:GetSkill'), exactly as ListToolProviders reports them. Omit to give the agent every tool this host registers.")] string[]? tools = null,
        [Description("Cap on tool-calling rounds per turn. Omit for the default.")] int? maxToolRounds = null,
        [Description("Sort position in the agent picker; lower sorts first, negatives allowed. Omit to leave it alphabetical.")] int? displayOrder = null)
    {
        // A null tools array stays null, which the parameter text describes as access to every
        // registered tool. Any array becomes a list, so ["SkillToolProvider"] turns into a
        // one-item scope.
        var result = await _authoring.CreateAsync(new CreateAgentRequest(
            name, description, instructions, model, icon, color,
            tools is null ? null : tools.ToList(), maxToolRounds, displayOrder));

        // The model gets a string, so success reports its OWN consequence (live on the next run -
        // no restart) rather than an opaque record.
        return result.IsSuccess
            ? $"Created agent '{result.Value.Manifest.Name}'. It is selectable now - no restart."
            : result.Error.Message;
    }

    /// <summary>
    /// Every field except agentName defaults to null so the model can leave out anything that
    /// should not change.
    /// </summary>
    [Description("Update a user-defined agent. Every field is optional - omit what should not change. Names are fixed after creation, and built-in agents cannot be updated.")]
    private async Task<string> UpdateAgent(
        [Description("The exact name of the user-defined agent to update.")] string agentName,
        [Description("Replacement description. Omit to leave unchanged.")] string? description = null,
        [Description("Replacement system prompt. Omit to leave unchanged.")] string? instructions = null,
        [Description("Replacement Lucide icon name. Omit to leave unchanged.")] string? icon = null,
        [Description("Replacement hex color. Omit to leave unchanged.")] string? color = null,
        [Description("Replacement model handle. Omit to leave unchanged.")] string? model = null,
        [Description("Replacement tool scope, exactly as ListToolProviders reports the specs. Omit to leave scoping unchanged; an empty list scopes the agent to no tools at all.")] string[]? tools = null,
        [Description("Replacement cap on tool-calling rounds per turn. Omit to leave unchanged.")] int? maxToolRounds = null,
        [Description("Replacement sort position in the agent picker. Omit to leave unchanged.")] int? displayOrder = null)
    {
        // Omitted and empty must stay distinct. A null tools array maps to a default Optional,
        // meaning unchanged, while an empty array becomes Optional.Of of an empty list, which
        // scopes the agent to no tools. maxToolRounds and displayOrder are handled the same way.
        // The string fields are passed through as plain nullable values.
        var result = await _authoring.UpdateAsync(agentName, new UpdateAgentRequest(
            description, instructions, icon, color, model,
            tools is null ? default(Optional<List<string>>) : Optional<List<string>>.Of(tools.ToList()),
            maxToolRounds is null ? default : Optional<int?>.Of(maxToolRounds),
            displayOrder is null ? default : Optional<int?>.Of(displayOrder),
            null));

        // A failed result becomes its error message, so the model reads why the update was refused
        // as an ordinary reply.
        return result.IsSuccess
            ? $"Updated agent '{agentName}'. The next turn against it uses the new definition - no restart."
            : result.Error.Message;
    }
}
