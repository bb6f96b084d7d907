/*
 * Starts the Collector's Program in a test host and runs an MCP client against it, then runs a
 * shell script as a stdio MCP server through the connector. The host's settings are passed as
 * process environment variables that exist only while StartServer runs, and each folder points
 * below a temp root that is removed on dispose. One test checks that read tools are listed, write
 * tools are not, and that a call returns text. The other checks that a server whose tools/list
 * fails has exited after the connect throws.
 */
extern alias collector;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Selravo.Core.Agent.Mcp;
using Selravo.Core.Agent.Models;

namespace Selravo.Agent.Tests;

/// <summary>The Collector's own Program (sign-in off, as it ships), which maps the MCP server at /mcp.</summary>
public sealed class CollectorMcpHost : WebApplicationFactory<collector::Program>
{
    /// <summary>
    /// Every folder setting points below this directory, which DisposeAsync deletes.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-agent-collector-").FullName;

    public CollectorMcpHost()
    {
        var settings = new Dictionary<string, string?> { ["Pulse__Cert__Enabled"] = "false" };
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        // Environment variables are process-wide, so they are set only around StartServer and
        // cleared in the finally, even when startup throws, so no later host in the same process
        // reads them.
        foreach (var (name, value) in settings)
            Environment.SetEnvironmentVariable(name, value);
        try { StartServer(); }
        finally
        {
            foreach (var name in settings.Keys)
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    public override async ValueTask DisposeAsync()
    {
        await HostShutdown.StopAsync(Services, base.DisposeAsync);
        // Retries the delete up to 50 times, 100 ms apart, for about 5 s in all, and stops as soon
        // as Root is gone; only IOException is retried.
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
        // The transport uses the test server's own HttpClient, so MCP requests reach the in-memory
        // server at its base address plus /mcp.
        await using var mcp = await McpClient.CreateAsync(new HttpClientTransport(
            new HttpClientTransportOptions { Endpoint = new Uri(http.BaseAddress!, "/mcp") }, http, NullLoggerFactory.Instance));

        var tools = (await mcp.ListToolsAsync()).Select(t => t.Name).ToList();
        Assert.Contains("ListCollectors", tools);
        Assert.Contains("ListAgents", tools);
        // Write tools are not offered over MCP.
        Assert.DoesNotContain("StartCollector", tools);
        Assert.DoesNotContain("CreateAgent", tools);

        var result = await mcp.CallToolAsync("ListCollectors", new Dictionary<string, object?>());
        // NotEqual(true, …) accepts both false and null for IsError.
        Assert.NotEqual(true, result.IsError);
        Assert.NotEmpty(Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text);
    }

    /// <summary>A stdio server that notes its pid, completes the handshake and answers tools/list with an error.</summary>
    private const string NoToolsServer = """
        echo "$$" > "$1"
        while read -r line; do
          id=$(echo "$line" | sed -n 's/.*"id":\([^,}]*\).*/\1/p')
          case "$line" in
            *'"initialize"'*)
              version=$(echo "$line" | sed -n 's/.*"protocolVersion":"\([^"]*\)".*/\1/p')
              echo "{\"jsonrpc\":\"2.0\",\"id\":$id,\"result\":{\"protocolVersion\":\"$version\",\"capabilities\":{\"tools\":{}},\"serverInfo\":{\"name\":\"none\",\"version\":\"1\"}}}" ;;
            *'"tools/list"'*)
              echo "{\"jsonrpc\":\"2.0\",\"id\":$id,\"error\":{\"code\":-32603,\"message\":\"no tools\"}}" ;;
          esac
        done
        """;

    [Fact]
    public async Task A_server_whose_tool_list_fails_is_not_left_running_after_the_failed_connect()
    {
        // GetTempFileName creates an empty file, which the script overwrites with its own pid.
        var pidFile = Path.GetTempFileName();
        var connector = new DefaultMcpServerConnector(NullLoggerFactory.Instance);
        // With sh -c, the word after the script becomes $0 ("none") and the pid file becomes $1,
        // where the script writes $$. Line endings are forced to \n so sh sees no carriage
        // returns.
        var config = new McpServerConfig("none", "stdio", null, "sh", ["-c", NoToolsServer.ReplaceLineEndings("\n"), "none", pidFile], null);

        // The connector must surface the server's JSON-RPC error, whose message text "no tools"
        // comes from the script.
        var refused = await Assert.ThrowsAsync<McpProtocolException>(() => connector.ConnectAsync("none", config, CancellationToken.None));
        Assert.Contains("no tools", refused.Message);

        var pid = int.Parse(File.ReadAllText(pidFile));
        File.Delete(pidFile);
        // Process exit may lag behind the thrown exception, so this polls up to 50 times, 100 ms
        // apart, before the final check.
        for (var attempt = 0; attempt < 50 && Running(pid); attempt++)
            await Task.Delay(100);
        Assert.False(Running(pid), "the server process still runs");
    }

    private static bool Running(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that id, which counts as not
        // running.
        try { using var process = System.Diagnostics.Process.GetProcessById(pid); return !process.HasExited; }
        catch (ArgumentException) { return false; }
    }
}
