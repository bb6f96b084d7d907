/*
 * Tests run a Historian host beside the shared Pulse fixture, giving it the secret Pulse holds for
 * the "Historian" client, and check two paths through Gage. With sign-in on, the host's registry
 * fills with Pulse's model catalogue and every readiness step passes. A chat that asks for a tool
 * then yields one tool call, its result reaches the reply, and the call shows in Pulse's usage
 * log. With authEnabled false, the readiness probe, the catalogue and create validation all
 * refuse, and a chat ends in an error before any tool is called.
 */
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Providers;

namespace Selravo.Agent.Tests;

/// <summary>
/// A service's agent (the Historian's, through its own Program) reaching Pulse's Gage: the
/// catalogue pinned over HTTP with the Historian's own client, and the Gage host gate.
/// </summary>
[Collection(AgentCollection.Name)]
public sealed class HistorianGageTests(AgentHost pulse)
{
    /// <summary>
    /// The secret is read from Pulse's own client store, so each host signs in with what Pulse
    /// issued; the null-forgiving operator takes the "Historian" client as present.
    /// </summary>
    private async Task<string> HistorianSecretAsync() => (await pulse.Pulse.Clients.GetAsync("Historian"))!.ClientSecret;

    private static async Task<GageModelCatalog> PinnedAsync(HistorianGageHost historian)
    {
        var registry = historian.Services.GetRequiredService<GageModelRegistry>();
        // The catalogue arrives in the background, so the registry is polled every 100 ms for up
        // to 100 attempts (about 10 seconds) until it lists a model; if none arrives, the empty
        // catalogue is returned and the asserts below fail.
        for (var attempt = 0; attempt < 100 && registry.Catalog.Models.Count == 0; attempt++)
            await Task.Delay(100);
        return registry.Catalog;
    }

    [Fact]
    public async Task A_Historian_pins_Pulses_catalogue_passes_the_licence_gate_and_its_agent_answers_with_its_own_tools()
    {
        await using var historian = new HistorianGageHost(pulse, await HistorianSecretAsync());

        var catalog = await PinnedAsync(historian);
        Assert.Equal(AgentHost.AnthropicHandle, catalog.Default);
        Assert.Contains(catalog.Models, m => m.Handle == AgentHost.OpenAiHandle);
        // A fresh install: Pulse unlicensed inside its grace window (Gage entitled), the Historian
        // likewise. The gate's licence steps pass on that, and on that only.
        Assert.Equal(GagePulseLicenseState.InGrace, catalog.PulseLicense!.State);
        Assert.True(catalog.PulseLicense.GageEntitled);
        // Steps are keyed by title, so a duplicate title throws in ToDictionary and a missing one
        // fails at its lookup below.
        var steps = (await historian.Services.GetRequiredService<IAgentReadinessProbe>().CheckAsync()).Steps.ToDictionary(s => s.Title, s => s.Satisfied);
        Assert.True(steps["Enable authentication and Gage"]);
        Assert.True(steps["License Pulse for Gage"]);
        Assert.True(steps["License Historian"]);
        Assert.True(steps["Reach the Gage proxy"]);

        historian.AddAgent("historian-helper", "HistorianReadToolProvider");
        var events = await historian.ChatAsync("historian-helper", "historian-thread", "Please call GetAllDatasets.");

        Assert.Empty(events.OfType("error"));
        Assert.Equal("GetAllDatasets", Assert.Single(events.OfType("tool_call"))["toolName"]!.GetValue<string>());
        var result = Assert.Single(events.OfType("tool_result"))["result"]!.GetValue<string>();
        Assert.Contains("dataset", result);
        // Only the first line of the tool result must appear in the reply, so the agent's wording
        // of the rest is left free.
        Assert.Contains(result.Split('\n')[0], events.Reply());
        // This log entry shows the chat went through Pulse's Gage as the Historian client, on the
        // default Anthropic handle, and was answered with 200.
        Assert.Contains(await pulse.Pulse.GageUsageLog.ReadAllAsync(), e => e.ClientId == "Historian" && e.Model == AgentHost.AnthropicHandle && e.Status == 200);
    }

    [Fact]
    public async Task The_Gage_host_gate_keeps_the_assistant_off_while_sign_in_is_off()
    {
        await using var historian = new HistorianGageHost(pulse, await HistorianSecretAsync(), authEnabled: false);

        var readiness = await historian.Services.GetRequiredService<IAgentReadinessProbe>().CheckAsync();
        Assert.False(readiness.Ready);
        Assert.False(readiness.Steps.Single(s => s.Title == "Enable authentication and Gage").Satisfied);
        Assert.Empty(historian.Services.GetRequiredService<IAgentModelCatalog>().Models);
        Assert.False(historian.Services.GetRequiredService<GageModelRegistry>().ValidateForCreate("default").IsValid);

        historian.AddAgent("gated", "HistorianReadToolProvider");
        var events = await historian.ChatAsync("gated", "gated-thread", "Please call GetAllDatasets.");
        Assert.Empty(events.OfType("tool_call"));
        Assert.Contains("Gage is disabled", Assert.Single(events.OfType("error"))["message"]!.GetValue<string>());
    }
}
