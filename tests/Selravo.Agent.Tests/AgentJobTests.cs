using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;

namespace Selravo.Agent.Tests;

/// <summary>
/// The agent's jobs through Pulse's own Program: its agent reaches the LLM stand-in only through
/// Pulse's Gage proxy, as every host's agent does.
/// </summary>
[Collection(AgentCollection.Name)]
public sealed class AgentJobTests(AgentHost host)
{
    [Fact]
    public async Task A_chat_streams_the_answer_and_the_called_tools_result_reaches_the_reply_on_both_wires()
    {
        var admin = await host.AdministratorAsync();
        foreach (var (agent, model) in new[] { ("anthropic-wire", "default"), ("openai-wire", AgentHost.OpenAiHandle) })
        {
            var created = await admin.PostAsJsonAsync("/app/v1/agent/agents", new
            {
                name = agent, description = $"Kumquat {agent}", instructions = "Answer briefly.", model, tools = new[] { "AgentToolProvider" },
            });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);

            // Each wire gets its own thread id, so the second run does not continue the first
            // run's conversation.
            var events = await AgentHost.ChatAsync(admin, new { threadId = $"chat-{agent}", agentId = agent, message = "Please call ListAgents." });

            Assert.Empty(events.OfType("error"));
            Assert.Equal("ListAgents", Assert.Single(events.OfType("tool_call"))["toolName"]!.GetValue<string>());
            Assert.Contains($"Kumquat {agent}", Assert.Single(events.OfType("tool_result"))["result"]!.GetValue<string>());
            Assert.StartsWith("The tool answered:", events.Reply());
            Assert.Contains($"Kumquat {agent}", events.Reply());
        }

        // Both went out through the Gage proxy, each on its own provider's wire.
        var usage = await host.Pulse.GageUsageLog.ReadAllAsync();
        // Contains rather than a count, because the usage log also holds entries from every other
        // test sharing this host.
        Assert.Contains(usage, e => e.Model == AgentHost.AnthropicHandle && e.ClientId == "Pulse" && e.Status == 200);
        Assert.Contains(usage, e => e.Model == AgentHost.OpenAiHandle && e.ClientId == "Pulse" && e.Status == 200);
    }

    [Fact]
    public async Task A_chat_naming_no_agent_runs_the_shipped_agent_on_Pulses_own_tools()
    {
        // No agentId is sent below, so the chat runs on the shipped agent. The Historian checks
        // show that the real output of ListClients reaches both the tool_result event and the
        // reply.
        var admin = await host.AdministratorAsync();
        // Only the shipped definition is left: the agents other tests made are removed first.
        foreach (var made in (await admin.GetFromJsonAsync<JsonArray>("/app/v1/agent/agents"))!.Where(a => a!["isUserDefined"]!.GetValue<bool>()))
            Assert.True((await admin.DeleteAsync($"/app/v1/agent/agents/{made!["name"]}")).IsSuccessStatusCode);

        var events = await AgentHost.ChatAsync(admin, new { threadId = "shipped", message = "Please call ListClients." });

        Assert.Empty(events.OfType("error"));
        Assert.Equal("ListClients", Assert.Single(events.OfType("tool_call"))["toolName"]!.GetValue<string>());
        Assert.Contains("Historian", Assert.Single(events.OfType("tool_result"))["result"]!.GetValue<string>());
        Assert.Contains("Historian", events.Reply());
        var messages = (await admin.GetFromJsonAsync<JsonArray>("/app/v1/agent/threads/shipped/messages"))!;
        // Only the ends are compared: the first stored message must be the user's and the last the
        // assistant's, since the tool call and its result may lie between them.
        Assert.Equal(("user", "assistant"), (messages[0]!["role"]!.GetValue<string>(), messages[^1]!["role"]!.GetValue<string>()));
    }

    [Fact]
    public async Task A_session_id_that_is_no_folder_name_is_refused_when_its_files_are_listed_cleared_or_deleted()
    {
        var admin = await host.AdministratorAsync();
        // The id a..b contains "..", so it is no valid folder name. Listing, clearing and deleting
        // one file must each answer 400, not 404 or success.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/app/v1/agent/sessions/a..b/files/")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("/app/v1/agent/sessions/a..b/files/")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("/app/v1/agent/sessions/a..b/files/notes.csv")).StatusCode);
    }

    [Fact]
    public async Task Threads_are_listed_read_and_deleted_and_session_files_are_uploaded_listed_and_deleted()
    {
        var admin = await host.AdministratorAsync();
        await admin.PostAsJsonAsync("/app/v1/agent/agents", new { name = "threads", description = "Threads", instructions = "Answer briefly." });
        var events = await AgentHost.ChatAsync(admin, new { threadId = "thread-1", agentId = "threads", message = "Hello there" });
        Assert.Equal("Echo: Hello there", events.Reply());

        var threads = (await admin.GetFromJsonAsync<JsonArray>("/app/v1/agent/threads"))!;
        Assert.Contains(threads, t => t!["threadId"]!.GetValue<string>() == "thread-1");
        var messages = (await admin.GetFromJsonAsync<JsonArray>("/app/v1/agent/threads/thread-1/messages"))!;
        // Exactly two messages, one user turn and then one assistant turn.
        Assert.Equal(["user", "assistant"], messages.Select(m => m!["role"]!.GetValue<string>()));
        Assert.Equal("Echo: Hello there", messages[1]!["text"]!.GetValue<string>());

        Assert.True((await admin.DeleteAsync("/app/v1/agent/threads/thread-1")).IsSuccessStatusCode);
        threads = (await admin.GetFromJsonAsync<JsonArray>("/app/v1/agent/threads"))!;
        Assert.DoesNotContain(threads, t => t!["threadId"]!.GetValue<string>() == "thread-1");

        // A POST with no body creates a session; the server picks its id, which is read back from
        // the response.
        var session = await admin.PostAsync("/app/v1/agent/sessions/", null);
        Assert.Equal(HttpStatusCode.Created, session.StatusCode);
        var sessionId = (await session.Content.ReadFromJsonAsync<JsonObject>())!["sessionId"]!.GetValue<string>();
        var files = $"/app/v1/agent/sessions/{sessionId}/files";
        using var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("a,b\n1,2\n")), "files", "notes.csv" } };
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync(files + "/", form)).StatusCode);
        Assert.Contains("notes.csv", await admin.GetStringAsync(files + "/"));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync(files + "/notes.csv")).StatusCode);
        Assert.DoesNotContain("notes.csv", await admin.GetStringAsync(files + "/"));
        // A second delete of the same file answers 404, not success.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync(files + "/notes.csv")).StatusCode);
        Assert.True((await admin.DeleteAsync($"/app/v1/agent/sessions/{sessionId}")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task An_upload_batch_refused_for_a_file_too_large_keeps_the_files_it_would_have_replaced()
    {
        var admin = await host.AdministratorAsync();
        var session = await admin.PostAsync("/app/v1/agent/sessions/", null);
        var sessionId = (await session.Content.ReadFromJsonAsync<JsonObject>())!["sessionId"]!.GetValue<string>();
        var files = $"/app/v1/agent/sessions/{sessionId}/files";
        using var first = new MultipartFormDataContent
        {
            { new ByteArrayContent(Encoding.UTF8.GetBytes("a,b\n1,2\n")), "files", "notes.csv" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes("plan")), "files", "Plan.txt" },
        };
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync(files + "/", first)).StatusCode);

        // The same name exactly and a case variant, then a file over the 10 MB limit.
        using var second = new MultipartFormDataContent
        {
            { new ByteArrayContent(Encoding.UTF8.GetBytes("replaced")), "files", "notes.csv" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes("replaced")), "files", "plan.txt" },
            { new ByteArrayContent(new byte[10 * 1024 * 1024 + 1]), "files", "big.bin" },
        };
        // The whole batch is refused with 413 because big.bin is one byte over the limit: 10 ×
        // 1024 × 1024 + 1 = 10,485,761 bytes.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await admin.PostAsync(files + "/", second)).StatusCode);

        var listed = (await admin.GetFromJsonAsync<JsonArray>(files + "/"))!
            .Select(f => (f!["name"]!.GetValue<string>(), f["sizeBytes"]!.GetValue<long>()));
        // Only the first batch's files remain, with their first sizes: notes.csv is 8 bytes
        // ("a,b\n1,2\n") and Plan.txt is 4 bytes ("plan"), not 8 for "replaced". No entry named
        // plan.txt appears, and Plan.txt keeps its capital P.
        Assert.Equal([("notes.csv", 8L), ("Plan.txt", 4L)], listed);
        Assert.True((await admin.DeleteAsync($"/app/v1/agent/sessions/{sessionId}")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Agents_and_skills_are_created_patched_duplicated_and_deleted_with_their_files()
    {
        var admin = await host.AdministratorAsync();
        Assert.Equal(HttpStatusCode.Created, (await admin.PostAsJsonAsync("/app/v1/agent/agents", new { name = "authored", description = "First", instructions = "Be brief." })).StatusCode);
        Assert.True((await admin.PatchAsJsonAsync("/app/v1/agent/agents/authored", new { description = "Second" })).IsSuccessStatusCode);
        Assert.Contains("Second", (await admin.GetFromJsonAsync<JsonObject>("/app/v1/agent/agents/authored"))!["description"]!.GetValue<string>());
        Assert.True((await admin.PostAsJsonAsync("/app/v1/agent/agents/authored/duplicate", new { newName = "authored-copy" })).IsSuccessStatusCode);
        var agents = await admin.GetStringAsync("/app/v1/agent/agents");
        // Names are matched with their quotes, so "authored" is not found merely as the start of
        // "authored-copy".
        Assert.Contains("\"authored\"", agents);
        Assert.Contains("\"authored-copy\"", agents);
        foreach (var name in new[] { "authored", "authored-copy" })
            Assert.True((await admin.DeleteAsync($"/app/v1/agent/agents/{name}")).IsSuccessStatusCode);
        // A deleted agent reads back as 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/app/v1/agent/agents/authored")).StatusCode);

        Assert.True((await admin.PostAsJsonAsync("/app/v1/agent/skills", new { name = "summarise", description = "Summarise", instructions = "Summarise the data." })).IsSuccessStatusCode);
        Assert.True((await admin.PatchAsJsonAsync("/app/v1/agent/skills/summarise", new { description = "Summarise briefly" })).IsSuccessStatusCode);
        Assert.Contains("Summarise briefly", await admin.GetStringAsync("/app/v1/agent/skills/summarise"));
        using var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("template")), "files", "template.txt" } };
        Assert.True((await admin.PostAsync("/app/v1/agent/skills/summarise/files", form)).IsSuccessStatusCode);
        Assert.Contains("template.txt", await admin.GetStringAsync("/app/v1/agent/skills/summarise/files"));
        Assert.True((await admin.DeleteAsync("/app/v1/agent/skills/summarise/files/template.txt")).IsSuccessStatusCode);
        Assert.DoesNotContain("template.txt", await admin.GetStringAsync("/app/v1/agent/skills/summarise/files"));
        Assert.True((await admin.DeleteAsync("/app/v1/agent/skills/summarise")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/app/v1/agent/skills/summarise")).StatusCode);
    }

    [Fact]
    public async Task A_skill_or_agent_file_whose_header_does_not_parse_is_skipped_and_the_others_still_load()
    {
        var admin = await host.AdministratorAsync();
        // The broken files are written where the host's agent store reads them, Data/Agent under
        // the fixture's root.
        var data = Path.Combine(host.Root, "Data", "Agent");
        Directory.CreateDirectory(Path.Combine(data, "skills", "hand-edited"));
        // "sometimes" is not a boolean, and "many" below is not a number, so neither header
        // parses.
        File.WriteAllText(Path.Combine(data, "skills", "hand-edited", "SKILL.md"), "---\ndescription: Hand edited\nuser-invocable: sometimes\n---\nBody.\n");
        Directory.CreateDirectory(Path.Combine(data, "agents"));
        File.WriteAllText(Path.Combine(data, "agents", "hand-edited.md"), "---\ndescription: Hand edited\nmaxToolRounds: many\n---\nBody.\n");
        try
        {
            // The new agent and skill must still be created and read back while the broken files
            // sit beside them.
            Assert.Equal(HttpStatusCode.Created, (await admin.PostAsJsonAsync("/app/v1/agent/agents", new { name = "beside", description = "Beside", instructions = "Be brief." })).StatusCode);
            Assert.True((await admin.PostAsJsonAsync("/app/v1/agent/skills", new { name = "beside", description = "Beside", instructions = "Be brief." })).IsSuccessStatusCode);
            Assert.Contains("\"beside\"", await admin.GetStringAsync("/app/v1/agent/agents"));
            Assert.Contains("Beside", await admin.GetStringAsync("/app/v1/agent/skills/beside"));
        }
        finally
        {
            // The finally block removes the hand-edited files and the two "beside" entries, so
            // later tests sharing the host do not meet them.
            Directory.Delete(Path.Combine(data, "skills", "hand-edited"), recursive: true);
            File.Delete(Path.Combine(data, "agents", "hand-edited.md"));
            await admin.DeleteAsync("/app/v1/agent/agents/beside");
            await admin.DeleteAsync("/app/v1/agent/skills/beside");
        }
    }

    [Fact]
    public async Task The_models_come_from_Gages_catalogue_and_status_tools_and_ui_map_answer()
    {
        var admin = await host.AdministratorAsync();
        var models = (await admin.GetFromJsonAsync<JsonObject>("/app/v1/agent/models"))!;
        // managed is true because the models come from the Gage providers the fixture registered.
        // The default is standin/chat because that provider's model was registered with isDefault.
        Assert.True(models["managed"]!.GetValue<bool>());
        Assert.Equal(AgentHost.AnthropicHandle, models["default"]!.GetValue<string>());
        var handles = models["models"]!.AsArray().Select(m => m!["handle"]!.GetValue<string>()).ToList();
        Assert.Contains(AgentHost.AnthropicHandle, handles);
        Assert.Contains(AgentHost.OpenAiHandle, handles);

        // The model is pinned, the proxy answers a token exchange over HTTPS and the shipped agent
        // definition is loaded.
        var status = (await admin.GetFromJsonAsync<JsonObject>("/app/v1/agent/status"))!;
        Assert.True(status["ready"]!.GetValue<bool>());
        Assert.False(status["dictationAvailable"]!.GetValue<bool>());

        var tools = (await admin.GetFromJsonAsync<JsonArray>("/app/v1/agent/tools"))!;
        var providers = tools.Select(p => p!["name"]!.GetValue<string>()).ToList();
        // Tool providers are matched by name, and GetCurrentTime must be offered by at least one
        // of them.
        Assert.Contains("PulseAdminReadToolProvider", providers);
        Assert.Contains("FileSystemToolProvider", providers);
        Assert.Contains(tools, p => p!["tools"]!.AsArray().Any(t => t!["name"]!.GetValue<string>() == "GetCurrentTime"));

        Assert.Contains("pulse.clients.new", await admin.GetStringAsync("/app/ui-map/"));
        // The agent surface is the Administrator's: an anonymous caller is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("/app/v1/agent/models")).StatusCode);
    }
}
