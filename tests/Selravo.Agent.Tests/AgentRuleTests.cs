/*
 * Checks three rules of the agent against the one AgentHost shared by the Agent collection, so
 * every test here sees the same Pulse process, folders and Gage providers. The first test takes
 * the file Read tool straight from the DI container and sets the session id on the execution
 * context itself. The other two go through the HTTP API as the signed-in Administrator. Agents,
 * threads and usage entries made here stay in the shared host, so each test uses names of its own
 * and counts relative to what was there before.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Agent;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Agent.Tests;

/// <summary>The rules the agent's jobs rest on, through Pulse's own Program and its DI.</summary>
[Collection(AgentCollection.Name)]
public sealed class AgentRuleTests(AgentHost host)
{
    [Fact]
    public async Task The_file_tools_refuse_a_path_outside_the_sessions_workspace_and_a_session_id_that_climbs_out()
    {
        // Single throws unless exactly one provider and one Read tool match, so a renamed or
        // duplicated tool fails here rather than later.
        var read = host.Services.GetServices<IToolProvider>().Single(p => p.Name == "FileSystemToolProvider")
            .GetTools().OfType<AIFunction>().Single(t => t.Name == "Read");
        var context = host.Services.GetRequiredService<IAgentExecutionContextSetter>();
        // The file sits directly in the host's temp root, not in the session workspace built
        // below.
        var outside = Path.Combine(host.Root, "outside.txt");
        await File.WriteAllTextAsync(outside, "secret");

        // The session id on the context picks the workspace the tool judges paths against; the
        // test builds that same path from DataDirectory, sessions and the id.
        context.SetSessionId("rule-session");
        var workspace = Path.Combine(host.Services.GetRequiredService<AgentOptions>().DataDirectory!, "sessions", "rule-session");
        Directory.CreateDirectory(workspace);
        await File.WriteAllTextAsync(Path.Combine(workspace, "inside.txt"), "allowed");

        // A file inside the workspace reads back, which shows the denials below come from the path
        // and not from a tool that always fails.
        Assert.Contains("allowed", (await read.InvokeAsync(new AIFunctionArguments { ["filePath"] = Path.Combine(workspace, "inside.txt") }))?.ToString());
        var denied = (await read.InvokeAsync(new AIFunctionArguments { ["filePath"] = outside }))?.ToString();
        Assert.StartsWith("[denied]", denied);
        // A denial must not carry the file's contents.
        Assert.DoesNotContain("secret", denied);
        // A relative climb out of the workspace is judged by where it leads.
        Assert.StartsWith("[denied]", (await read.InvokeAsync(new AIFunctionArguments { ["filePath"] = Path.Combine(workspace, "..", "..", "..", "..", "outside.txt") }))?.ToString());

        // An id that climbs out of the sessions folder gives [error], not [denied], even for the
        // same outside file.
        context.SetSessionId("../escape");
        Assert.StartsWith("[error]", (await read.InvokeAsync(new AIFunctionArguments { ["filePath"] = outside }))?.ToString());
    }

    [Fact]
    public async Task An_agents_model_must_be_default_or_a_handle_in_Gages_catalogue()
    {
        var admin = await host.AdministratorAsync();
        var unknown = await admin.PostAsJsonAsync("/app/v1/agent/agents", new { name = "unknown-model", description = "d", instructions = "i", model = "nope/none" });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Contains("not in the Gage catalog", await unknown.Content.ReadAsStringAsync());
        // A refused create stores nothing: the agent name is then unknown.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/app/v1/agent/agents/unknown-model")).StatusCode);

        // AgentHost.InitializeAsync registered provider standin-openai with model chat, so this
        // handle is in the catalogue.
        Assert.Equal(HttpStatusCode.Created, (await admin.PostAsJsonAsync("/app/v1/agent/agents", new { name = "known-model", description = "d", instructions = "i", model = AgentHost.OpenAiHandle })).StatusCode);
        // Handles are matched exactly: another case names another model.
        var patched = await admin.PatchAsJsonAsync("/app/v1/agent/agents/known-model", new { model = AgentHost.OpenAiHandle.ToUpperInvariant() });
        Assert.Equal(HttpStatusCode.BadRequest, patched.StatusCode);
        // The refused patch leaves the stored model as it was.
        Assert.Equal(AgentHost.OpenAiHandle, (await admin.GetFromJsonAsync<JsonObject>("/app/v1/agent/agents/known-model"))!["model"]!.GetValue<string>());
        // The word default is accepted although it is not a handle.
        Assert.True((await admin.PatchAsJsonAsync("/app/v1/agent/agents/known-model", new { model = "default" })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task The_tool_call_loop_ends_with_the_answer_after_the_tool_result_two_model_calls_in_all()
    {
        var admin = await host.AdministratorAsync();
        // The agent gets only CurrentTimeToolProvider, the tool the message asks the model to
        // call.
        await admin.PostAsJsonAsync("/app/v1/agent/agents", new { name = "looping", description = "Loop", instructions = "i", tools = new[] { "CurrentTimeToolProvider" } });
        // The usage log is shared with other tests on the host, so only the growth is checked: two
        // entries, one model call that asks for the tool and one that answers after its result.
        var before = (await host.Pulse.GageUsageLog.ReadAllAsync()).Count;

        var events = await AgentHost.ChatAsync(admin, new { threadId = "loop-thread", agentId = "looping", message = "Please call GetCurrentTime." });

        Assert.Single(events.OfType("tool_call"));
        Assert.StartsWith("The tool answered:", events.Reply());
        Assert.Equal(2, (await host.Pulse.GageUsageLog.ReadAllAsync()).Count - before);
        var messages = (await admin.GetFromJsonAsync<JsonArray>("/app/v1/agent/threads/loop-thread/messages"))!;
        // Stored order: the user message, the assistant turn holding the tool call, the tool
        // result, then the final answer.
        Assert.Equal(["user", "assistant", "tool", "assistant"], messages.Select(m => m!["role"]!.GetValue<string>()));
    }
}
