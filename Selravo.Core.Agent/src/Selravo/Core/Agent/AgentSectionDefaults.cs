using System.Text.Json.Nodes;

namespace Selravo.Core.Agent;

/// <summary>
/// Builds the <c>Agent{root}</c> fragment for embedded <c>settings.config</c> defaults and test provisioning.
/// </summary>
public static class AgentSectionDefaults
{
    /// <summary>
    /// Returns an <see cref="JsonObject"/> for <see cref="GageSectionPaths.Root"/> (for example
    /// <c>{ "Agent": { "Guardrails": { ... }, "Dictation": { ... }, "Resilience": { ... } } }</c>), nested
    /// under every segment of the root path. Guardrails and Dictation are enabled by default.
    /// </summary>
    public static JsonObject For(GageSectionPaths sections)
    {
        // The root path is split into segments below, so a null sections object must fail here
        // with a clear error.
        ArgumentNullException.ThrowIfNull(sections);
        JsonNode agent = new JsonObject
        {
            ["Guardrails"] = new JsonObject
            {
                ["Enabled"] = true,
                ["AdditionalAllowedRoots"] = new JsonArray()
            },
            ["Dictation"] = new JsonObject
            {
                ["Enabled"] = true
                // The remaining knobs default via AgentDictationOptions.
            },
            ["Resilience"] = new JsonObject
            {
                // The knobs default via AgentResilienceOptions.
            },
        };
        // Wraps from the innermost segment outward. A root of "A:B" gives { "A": { "B": {
        // "Guardrails": ... } } }.
        foreach (string segment in Enumerable.Reverse(sections.Root.Split(':')))
        {
            agent = new JsonObject
            {
                [segment] = agent
            };
        }

        // The cast always holds, because each pass of the loop above replaces agent with a new
        // JsonObject.
        return (JsonObject)agent;
    }
}
