extern alias historian;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Selravo.Agent.Tests;

/// <summary>
/// The Historian's own Program in the test host, its Gage host wired to the Pulse of
/// <paramref name="pulse"/> (sign-in on, its seeded client credentials), its folders in a temp
/// folder of its own.
/// </summary>
public sealed class HistorianGageHost : WebApplicationFactory<historian::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-agent-historian-").FullName;

    public HistorianGageHost(AgentHost pulse, string clientSecret)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Pulse__Host"] = "127.0.0.1",
            ["Pulse__Port"] = pulse.HttpPort.ToString(),
            ["Pulse__UseTls"] = "false",
            ["Pulse__Auth__Enabled"] = "true",
            ["Pulse__Auth__ClientId"] = "Historian",
            ["Pulse__Auth__ClientSecret"] = clientSecret,
            ["Pulse__Cert__Enabled"] = "false",
        };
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

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        // The datasets' write loops may still flush once as they wind down: try again briefly.
        for (var attempt = 0; Directory.Exists(Root) && attempt < 50; attempt++)
        {
            try { Directory.Delete(Root, recursive: true); }
            catch (IOException) { await Task.Delay(100); }
        }
    }
}
