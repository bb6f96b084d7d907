extern alias historian;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Agent;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Agent.Tests;

/// <summary>
/// The Historian's own Program in the test host, its Gage host wired to the Pulse of
/// <paramref name="pulse"/> (sign-in on unless told otherwise, its seeded client credentials or, with no
/// secret, none set outside its settings file), its
/// folders in a temp folder of its own. With <c>tls</c>, it reaches Pulse over HTTPS, manages its
/// certificate and listens on loopback ports of its own, HTTPS among them.
/// </summary>
public sealed class HistorianGageHost : WebApplicationFactory<historian::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-agent-historian-").FullName;
    public int HttpsPort { get; } = AgentHost.FreeLoopbackPort();

    public HistorianGageHost(AgentHost pulse, string? clientSecret, bool authEnabled = true, bool tls = false)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Pulse__Host"] = "127.0.0.1",
            ["Pulse__Port"] = (tls ? pulse.HttpsPort : pulse.HttpPort).ToString(),
            ["Pulse__UseTls"] = tls ? "true" : "false",
            ["Pulse__Auth__Enabled"] = authEnabled ? "true" : "false",
            ["Pulse__Auth__ClientId"] = "Historian",
            ["Pulse__Auth__ClientSecret"] = clientSecret,
            ["Pulse__Cert__Enabled"] = tls ? "true" : "false",
            ["Pulse__Gage__Enabled"] = "true",
        };
        if (tls)
        {
            settings["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{AgentHost.FreeLoopbackPort()}";
            settings["Kestrel__Endpoints__Https__Url"] = $"https://127.0.0.1:{HttpsPort}";
            UseKestrel();
        }
        foreach (var folder in new[] { "Settings", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        foreach (var (name, value) in settings)
            Environment.SetEnvironmentVariable(name, value);
        try { StartServer(); }
        finally
        {
            foreach (var name in settings.Keys)
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    /// <summary>
    /// Drops an agent definition into the Historian's own agents folder (the user's, the last one)
    /// and reloads the registry, as a restart would.
    /// </summary>
    public void AddAgent(string name, string tools)
    {
        var folder = Services.GetRequiredService<AgentOptions>().AgentDirectories[^1];
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name + ".md"),
            $"---\nname: {name}\ndescription: {name}\nmodel: default\ntools:\n  - {tools}\n---\n\nAnswer briefly.\n");
        Services.GetRequiredService<IAgentRegistry>().Reload();
    }

    /// <summary>Runs one chat turn through the Historian's own agent runtime: its events, parsed.</summary>
    public async Task<List<JsonObject>> ChatAsync(string agent, string threadId, string message)
    {
        var runtime = Services.GetRequiredService<IAgentRuntime>();
        var events = new List<JsonObject>();
        await foreach (var evt in runtime.ProcessMessageAsync(new AgentDefinition { AgentId = agent, Name = agent }, threadId, [new TextContent(message)]))
            if (!evt.StartsWith(':') && JsonNode.Parse(evt) is JsonObject parsed)
                events.Add(parsed);
        return events;
    }

    public override async ValueTask DisposeAsync()
    {
        await HostShutdown.StopAsync(Services, base.DisposeAsync);
        // The datasets' write loops may still flush once as they wind down: try again briefly.
        for (var attempt = 0; Directory.Exists(Root) && attempt < 50; attempt++)
        {
            try { Directory.Delete(Root, recursive: true); }
            catch (IOException) { await Task.Delay(100); }
        }
    }
}
