extern alias collector;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Selravo.Agent.Tests;

/// <summary>The Collector's own Program (sign-in off, as it ships), which maps the MCP server at /mcp.</summary>
public sealed class CollectorMcpHost : WebApplicationFactory<collector::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-agent-collector-").FullName;

    public CollectorMcpHost()
    {
        // The Program reads these from the environment while it starts. Each folder sits under
        // this host's own temporary root.
        var settings = new Dictionary<string, string?> { ["Pulse__Cert__Enabled"] = "false" };
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        foreach (var (name, value) in settings)
            Environment.SetEnvironmentVariable(name, value);
        // Environment variables are process-wide, so they are cleared in finally once the server
        // has started or failed. That keeps them away from other hosts in the same test run.
        try { StartServer(); }
        finally
        {
            foreach (var name in settings.Keys)
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    public override async ValueTask DisposeAsync()
    {
        // The host is stopped before its folders are deleted, so files it holds open are released
        // first.
        await HostShutdown.StopAsync(Services, base.DisposeAsync);
        // Deletion is retried up to 50 times at 100 ms while files are still locked. After that it
        // gives up without throwing.
        for (var attempt = 0; Directory.Exists(Root) && attempt < 50; attempt++)
        {
            try { Directory.Delete(Root, recursive: true); }
            catch (IOException) { await Task.Delay(100); }
        }
    }
}

public sealed class McpTests
{
    [Fact]
    public async Task The_MCP_server_lists_the_hosts_read_tools_and_calls_one()
    {
        await using var host = new CollectorMcpHost();
        var http = host.CreateClient();
        // The MCP client goes through the factory's in-memory HttpClient, so no real port is
        // opened.
        await using var mcp = await McpClient.CreateAsync(new HttpClientTransport(
            new HttpClientTransportOptions { Endpoint = new Uri(http.BaseAddress!, "/mcp") }, http, NullLoggerFactory.Instance));

        var tools = (await mcp.ListToolsAsync()).Select(t => t.Name).ToList();
        Assert.Contains("ListCollectors", tools);
        Assert.Contains("ListAgents", tools);
        // Write tools are not offered over MCP.
        Assert.DoesNotContain("StartCollector", tools);
        Assert.DoesNotContain("CreateAgent", tools);

        var result = await mcp.CallToolAsync("ListCollectors", new Dictionary<string, object?>());
        // IsError is nullable; both null and false count as success.
        Assert.NotEqual(true, result.IsError);
        Assert.NotEmpty(Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text);
    }
}
