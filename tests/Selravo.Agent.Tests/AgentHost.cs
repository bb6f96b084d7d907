extern alias standin;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Pulse;
using standin::Selravo.Stubs.Llm;

// Hosts take their folders and settings from the process environment: one host at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selravo.Agent.Tests;

/// <summary>
/// Pulse's own Program on loopback ports, HTTPS with its own certificate (its agent reaches its own
/// Gage proxy there, trusting its own root), with the LLM stand-in on a loopback port of its own as
/// the upstream of two Gage providers: <c>standin/chat</c> on the Anthropic wire (the default model)
/// and <c>standin-openai/chat</c> on the OpenAI-compatible wire.
/// </summary>
public sealed class AgentHost : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string AnthropicHandle = "standin/chat";
    public const string OpenAiHandle = "standin-openai/chat";

    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-agent-").FullName;
    public int HttpPort { get; } = FreeLoopbackPort();
    public int HttpsPort { get; } = FreeLoopbackPort();
    private readonly WebApplication _standIn;
    private readonly Dictionary<string, string?> _settings;

    public AgentHost()
    {
        _standIn = LlmStandIn.Build(["--urls", $"http://127.0.0.1:{FreeLoopbackPort()}"]);
        _settings = new Dictionary<string, string?>
        {
            ["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{HttpPort}",
            ["Kestrel__Endpoints__Https__Url"] = $"https://127.0.0.1:{HttpsPort}",
        };
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            _settings[folder] = Path.Combine(Root, folder);
        UseKestrel();
    }

    public IPulse Pulse => Services.GetRequiredService<IPulse>();

    public async Task InitializeAsync()
    {
        await _standIn.StartAsync();
        var standIn = _standIn.Urls.Single();
        foreach (var (name, value) in _settings)
            Environment.SetEnvironmentVariable(name, value);
        try { StartServer(); }
        finally
        {
            foreach (var name in _settings.Keys)
                Environment.SetEnvironmentVariable(name, null);
        }

        var admin = await AdministratorAsync();
        foreach (var (id, wire, isDefault) in new[] { ("standin", 0, true), ("standin-openai", 1, false) })
        {
            var created = await admin.PostAsJsonAsync("/app/gage/providers", new
            {
                id, displayName = "Stand-in", wire, endpoint = standIn, upstreamPath = "", enabled = true, apiKey = "k",
                models = new[] { new { id = "chat", displayName = "Chat", realModelId = "stand-in-1", fallbackEnabled = false, enabled = true, isDefault } },
            });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        }
    }

    /// <summary>A browser signed in as the first-run Administrator (Identity cookie).</summary>
    public async Task<HttpClient> AdministratorAsync()
    {
        var browser = CreateClient();
        var login = await browser.PostAsJsonAsync("/app/login", new { username = "Administrator", password = "selravo", rememberMe = false });
        login.EnsureSuccessStatusCode();
        return browser;
    }

    /// <summary>Posts a chat message and reads the whole event stream: one JSON object per event.</summary>
    public static async Task<List<JsonObject>> ChatAsync(HttpClient client, object request)
    {
        using var response = await client.PostAsJsonAsync("/app/v1/agent/chat", request);
        response.EnsureSuccessStatusCode();
        var events = new List<JsonObject>();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        while (await reader.ReadLineAsync() is { } line)
            if (line.StartsWith("data: ", StringComparison.Ordinal) && JsonNode.Parse(line[6..]) is JsonObject evt)
                events.Add(evt);
        return events;
    }

    public static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        try
        {
            await HostShutdown.StopAsync(Services, base.DisposeAsync);
            await _standIn.DisposeAsync();
        }
        finally { try { Directory.Delete(Root, recursive: true); } catch (IOException) { } }
    }
}

[CollectionDefinition(Name)]
public sealed class AgentCollection : ICollectionFixture<AgentHost>
{
    public const string Name = "Agent";
}

/// <summary>What a chat's event stream holds, read back.</summary>
public static class ChatEvents
{
    public static IEnumerable<JsonObject> OfType(this IEnumerable<JsonObject> events, string type)
        => events.Where(e => e["type"]?.GetValue<string>() == type);

    /// <summary>The reply's text, its streamed pieces joined.</summary>
    public static string Reply(this IEnumerable<JsonObject> events)
        => string.Concat(events.OfType("text").Select(e => e["content"]!.GetValue<string>()));
}
