using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Selravo.Agent.Tests;

[Collection(AgentCollection.Name)]
public sealed class AgentJobTests(AgentHost host)
{
    [Fact]
    public async Task Explore()
    {
        var admin = await host.AdministratorAsync();
        var c = await admin.PostAsJsonAsync("/app/v1/agent/agents", new { name = "helper", description = "Stand-in helper kumquat", instructions = "Help.", tools = new[] { "AgentToolProvider" } });
        Console.WriteLine(c.StatusCode + " " + await c.Content.ReadAsStringAsync());
        var events = await AgentHost.ChatAsync(admin, new { threadId = "t1", message = "please call ListAgents", agentId = "helper" });
        foreach (var e in events) Console.WriteLine("EVT " + e.ToJsonString());
        var u = await admin.PatchAsJsonAsync("/app/v1/agent/agents/helper", new { model = AgentHost.OpenAiHandle });
        Console.WriteLine(u.StatusCode + " " + await u.Content.ReadAsStringAsync());
        events = await AgentHost.ChatAsync(admin, new { threadId = "t2", message = "please call ListAgents", agentId = "helper" });
        foreach (var e in events) Console.WriteLine("EVT2 " + e.ToJsonString());
        Console.WriteLine("THREADS " + await admin.GetStringAsync("/app/v1/agent/threads"));
        Console.WriteLine("MSGS " + await admin.GetStringAsync("/app/v1/agent/threads/t1/messages"));
    }
}
