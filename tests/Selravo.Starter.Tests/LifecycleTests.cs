/*
 * Runs the Starter with child processes for the modules in StandIns and follows them from outside,
 * through the dashboard hub, the log and activity endpoints, and the services file on disk. Each
 * test builds its own StarterHost and disposes of it at the end. Children start and report
 * asynchronously, so waits go through Eventually or bounded task waits.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Http.Connections;
using Selravo.Core.Configuration.Migration;
using static Selravo.Starter.Tests.StarterHost;

namespace Selravo.Starter.Tests;

[Collection(StarterCollection.Name)]
public sealed class LifecycleTests
{
    [Fact]
    public async Task The_dashboard_hub_logs_and_activity_follow_a_started_child()
    {
        var host = new StarterHost();
        await using var _ = host;
        // talker is written disabled, so the Running status and Activated event awaited below can
        // only come from the PATCH that activates it.
        File.WriteAllText(host.ServicesPath, Document(new JsonObject { ["svc_talker"] = host.StandIn("talker", enabled: false) }));
        var client = await host.ClientAsync();

        // Continuations run asynchronously, so the test's awaits do not run inline on the hub's
        // callback thread; TrySetResult is used because each handler may fire many times.
        var running = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var activated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(client.BaseAddress!, "/app/subscribe"), o =>
            {
                // Hub traffic goes through the in-memory test server's handler, and long polling
                // needs only plain HTTP requests over that handler.
                o.HttpMessageHandlerFactory = _ => host.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        // The handlers are registered before StartAsync, so no early snapshot or activity event is
        // missed.
        hub.On<JsonArray>("UiReceiveStackSnapshot", tree =>
        {
            if (tree.SelectMany(s => s!["services"]!.AsArray()).Any(s => s!["id"]!.GetValue<string>() == "svc_talker" && s["status"]!.GetValue<string>() == "Running"))
                running.TrySetResult();
        });
        hub.On<JsonObject>("ReceiveActivity", e =>
        {
            if (e["entity"]!["id"]!.GetValue<string>() == "svc_talker" && e["reason"]!.GetValue<string>() == "Activated")
                activated.TrySetResult();
        });
        await hub.StartAsync();

        Assert.Equal(HttpStatusCode.NoContent, (await client.PatchAsJsonAsync("/app/services/svc_talker/active", new { active = true })).StatusCode);
        // Both signals must arrive within 20 s, or WaitAsync throws a TimeoutException.
        await Task.WhenAll(running.Task, activated.Task).WaitAsync(TimeSpan.FromSeconds(20));

        // The child's output lands in the Starter's log, tagged with the service.
        await Eventually(() => host.Pids("talker").Count == 1, "talker started");
        // The expected line is built from the single talker pid, and the log entry must also carry
        // serviceId svc_talker.
        var line = $"stand-in {host.Pids("talker")[0]} up";
        await Eventually(async () => (await client.GetFromJsonAsync<JsonArray>("/app/logs?count=1000"))!
            .Any(e => e!["message"]!.GetValue<string>() == line && e["properties"]?["serviceId"]?.GetValue<string>() == "svc_talker"),
            "child output in /app/logs");

        var activity = await client.GetFromJsonAsync<JsonArray>("/app/activity");
        Assert.Contains(activity!, e => e!["entity"]!["id"]!.GetValue<string>() == "svc_talker" && e["outcome"]!.GetValue<string>() == "Running");
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/app/logs/stream/negotiate?negotiateVersion=1", null)).StatusCode);
    }

    [Fact]
    public async Task A_first_start_writes_services_config_with_a_default_stack_of_the_services_found_and_starts_them()
    {
        await using var host = new StarterHost();
        var client = await host.ClientAsync();

        var file = JsonNode.Parse(File.ReadAllText(host.ServicesPath))!;
        // With no file, the first start writes one at the current release version, with a single
        // stack named Default that holds one enabled service for each module type, and then runs
        // them all.
        Assert.Equal(ReleaseVersion.Current.ToString(), file["version"]!.GetValue<string>());
        var stack = Assert.Single(file["stacks"]!.AsObject());
        Assert.Equal("Default", stack.Value!["name"]!.GetValue<string>());
        var services = file["services"]!.AsObject().Select(s => s.Value!).ToList();
        Assert.Equal(StandIns.Modules.Select(m => m.TypeName).Order(), services.Select(s => s["type"]!.GetValue<string>()).Order());
        Assert.All(services, s => Assert.True(s["enabled"]!.GetValue<bool>()));

        await Eventually(async () => (await ServiceRows(client)).Values.Count(s => s["status"]!.GetValue<string>() == "Running") == StandIns.Modules.Length,
            "every seeded service running");
    }

    [Fact]
    public async Task An_older_services_config_is_migrated_with_a_backup_then_edits_on_disk_are_followed_and_writes_are_atomic()
    {
        // Unversioned: from before the id-keyed services container.
        const string old = """{ "stacks": { "stk_legacy": { "name": "Legacy" } } }""";
        var host = new StarterHost(old);
        await using var _ = host;
        var client = await host.ClientAsync();

        Assert.Contains((await client.GetFromJsonAsync<JsonArray>("/app/stacks"))!, s => s!["name"]!.GetValue<string>() == "Legacy");
        // Migration keeps the original text byte for byte in a backup named for version 0.0.0, the
        // version an unversioned file is given.
        Assert.Equal(old, File.ReadAllText(host.ServicesPath + ".v0.0.0.bak"));
        var migrated = JsonNode.Parse(File.ReadAllText(host.ServicesPath))!;
        Assert.Equal(ReleaseVersion.Current.ToString(), migrated["version"]!.GetValue<string>());
        Assert.Empty(migrated["services"]!.AsObject());

        // An edit made on disk is picked up and acted on.
        migrated["services"]!["svc_edited"] = host.StandIn("edited");
        migrated["services"]!["svc_edited"]!["stack"] = "stk_legacy";
        // The edit is written beside the file and moved over it, so the file is never seen half
        // written.
        File.WriteAllText(host.ServicesPath + ".edit", migrated.ToJsonString());
        File.Move(host.ServicesPath + ".edit", host.ServicesPath, overwrite: true);
        await Eventually(async () => await Status(client, "svc_edited") == "Running", "service added on disk running");

        // The Starter's own writes replace the file in one move and leave nothing beside it.
        Assert.Equal(HttpStatusCode.Created, (await client.PostAsJsonAsync("/app/stacks", new { name = "Line 4" })).StatusCode);
        Assert.Contains("Line 4", File.ReadAllText(host.ServicesPath));
        // Only the config and its backup remain, so the Starter's own save left no temporary file
        // in the folder.
        Assert.Equal(["services.config", "services.config.v0.0.0.bak"], Directory.GetFiles(host.ConfigFolder).Select(Path.GetFileName).Order());
    }
}
