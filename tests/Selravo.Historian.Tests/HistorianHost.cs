using Microsoft.AspNetCore.Mvc.Testing;

namespace Selravo.Historian.Tests;

/// <summary>
/// The Historian's own Program in the test host, with its settings, data, logs and certificates
/// in a folder of its own and nothing reached outside this process.
/// </summary>
public sealed class HistorianHost : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-historian-").FullName;

    public HistorianHost()
    {
        foreach (var folder in new[] { "Settings", "Data", "Logs", "Certificates" })
            Environment.SetEnvironmentVariable(folder, Path.Combine(Root, folder));
        Environment.SetEnvironmentVariable("Pulse__Cert__Enabled", "false");
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
