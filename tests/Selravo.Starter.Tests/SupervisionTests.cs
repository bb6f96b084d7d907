using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using static Selravo.Starter.Tests.StarterHost;

namespace Selravo.Starter.Tests;

[Collection(StarterCollection.Name)]
public sealed class SupervisionTests
{
    [Fact]
    public async Task Services_start_in_dependency_order_and_stopping_the_Starter_stops_them()
    {
        // The parent's readiness is its listener: a bound socket that only listens when the test says.
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Binding to port 0 lets the OS pick a free port. The socket is bound but not listening,
        // so connections to it are refused until Listen is called, and the PortOpen probe keeps
        // failing until then.
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)listener.LocalEndPoint!).Port;

        // The host is held in its own variable so the test can dispose it before the end to stop
        // the Starter. The await using covers a failure that happens before that point.
        var host = new StarterHost();
        await using var _ = host;
        // services.config must be written before ClientAsync, because creating the client starts
        // the Program, which then loads this file.
        File.WriteAllText(host.ServicesPath, Document(new JsonObject
        {
            ["svc_parent"] = host.StandIn("parent", url: $"http://127.0.0.1:{port}"),
            ["svc_held"] = host.StandIn("held", dependsOn: [new JsonObject { ["service"] = "svc_parent", ["probe"] = "PortOpen", ["timeoutSeconds"] = 600 }]),
            ["svc_timedout"] = host.StandIn("timedout", dependsOn: [new JsonObject { ["service"] = "svc_parent", ["probe"] = "PortOpen", ["timeoutSeconds"] = 1 }]),
        }));
        var client = await host.ClientAsync();

        // The parent runs at once; a dependent whose wait has timed out starts without it; the
        // other waits for the parent's port.
        await Eventually(async () => await Status(client, "svc_parent") == "Running" && await Status(client, "svc_timedout") == "Running",
            "parent and timed-out dependent running");
        // svc_held has recorded no pid yet, which shows its process was never started.
        Assert.Equal("Waiting", await Status(client, "svc_held"));
        Assert.Empty(host.Pids("held"));

        listener.Listen();
        await Eventually(async () => await Status(client, "svc_held") == "Running", "dependent running once the parent listens");

        var pids = new[] { "parent", "held", "timedout" }.SelectMany(host.Pids).ToList();
        Assert.Equal(3, pids.Count);
        Assert.All(pids, pid => Assert.True(IsAlive(pid)));

        // Disposing the factory stops the Starter, and every child process must exit along with
        // it.
        await host.DisposeAsync();
        await Eventually(() => pids.All(pid => !IsAlive(pid)), "every child stopped with the Starter");
    }

    [Fact]
    public async Task A_crashed_child_is_restarted_and_a_crash_loop_is_suspended_until_a_manual_restart()
    {
        var host = new StarterHost();
        await using var _ = host;
        File.WriteAllText(host.ServicesPath, Document(new JsonObject
        {
            ["svc_once"] = host.StandIn("once", mode: "crash-once"),
            ["svc_loop"] = host.StandIn("loop", mode: "crash"),
        }));
        var client = await host.ClientAsync();

        // In crash-once mode the script exits with 3 after its first start and leaves a marker
        // file. The restarted process sees the marker and keeps running, so a second pid is
        // recorded.
        await Eventually(async () => await Status(client, "svc_once") == "Running" && host.Pids("once").Count == 2,
            "crashed child restarted");
        var activity = await client.GetFromJsonAsync<JsonArray>("/app/activity?count=1000");
        Assert.Contains(activity!, e => e!["entity"]!["id"]!.GetValue<string>() == "svc_once" && e["reason"]!.GetValue<string>() == "AutomaticRestart");

        // This waits 45 seconds: each crash comes about a second after its start, and the restarts
        // pile up until the loop is suspended.
        await Eventually(async () => await Status(client, "svc_loop") == "Suspended", "crash loop suspended", seconds: 45);
        var starts = host.Pids("loop").Count;
        // One start beyond SuspendAfter is allowed, as slack.
        Assert.InRange(starts, SupervisionTracker.SuspendAfter, SupervisionTracker.SuspendAfter + 1);

        // A manual restart is a fresh boot: the ladder starts again from the bottom.
        var restart = await client.PostAsync("/app/services/svc_loop/restart", null);
        Assert.Equal(HttpStatusCode.NoContent, restart.StatusCode);
        // Reaching Suspended again takes at least SuspendAfter more starts, which shows that the
        // manual restart reset the count.
        await Eventually(async () => await Status(client, "svc_loop") == "Suspended" && host.Pids("loop").Count >= starts + SupervisionTracker.SuspendAfter,
            "crash loop suspended again after a full ladder", seconds: 45);
    }

    [Fact]
    public async Task A_service_is_restarted_disabled_and_enabled_on_request()
    {
        var host = new StarterHost();
        await using var _ = host;
        File.WriteAllText(host.ServicesPath, Document(new JsonObject { ["svc_worker"] = host.StandIn("worker") }));
        var client = await host.ClientAsync();
        await Eventually(async () => await Status(client, "svc_worker") == "Running", "worker running");
        var first = host.Pids("worker").Single();

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/app/services/svc_worker/restart", null)).StatusCode);
        // The old process is already dead when the restart request returns.
        Assert.False(IsAlive(first));
        await Eventually(() => host.Pids("worker").Count == 2, "worker started again");
        var second = host.Pids("worker")[1];
        Assert.True(IsAlive(second));

        Assert.Equal(HttpStatusCode.NoContent, (await client.PatchAsJsonAsync("/app/services/svc_worker/active", new { active = false })).StatusCode);
        // Disabling writes enabled=false to services.config before the response comes back.
        Assert.False(JsonNode.Parse(File.ReadAllText(host.ServicesPath))!["services"]!["svc_worker"]!["enabled"]!.GetValue<bool>());
        await Eventually(async () => await Status(client, "svc_worker") == "Stopped" && !IsAlive(second), "worker stopped when disabled");

        Assert.Equal(HttpStatusCode.NoContent, (await client.PatchAsJsonAsync("/app/services/svc_worker/active", new { active = true })).StatusCode);
        // Enabling the service starts a third process.
        await Eventually(async () => await Status(client, "svc_worker") == "Running" && host.Pids("worker").Count == 3, "worker started when enabled");

        // An unknown service id gives 404 from both endpoints.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/app/services/svc_nothing/restart", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PatchAsJsonAsync("/app/services/svc_nothing/active", new { active = true })).StatusCode);
    }
}
