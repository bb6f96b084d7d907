using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector;

/// <summary>
/// Configuration-only context used to instantiate a collector plugin when validating a
/// proposed settings block. It never starts the plugin and uses a temporary data folder
/// that is removed on dispose.
/// </summary>
internal sealed class CollectorProbeContext : ICollectorPluginContext, IDisposable
{
    private bool _disposed;

    public CollectorProbeContext(string instanceId, string candidateSettingsJson, ILoggerFactory loggerFactory, string certificatesPath)
    {
        Id = instanceId;
        CertificatesPath = certificatesPath;
        LoggerFactory = loggerFactory;

        // The candidate is wrapped under a "Settings" key so it reads as a section. It must be a
        // JSON value, or Build throws.
        var json = "{\"Settings\":" + candidateSettingsJson + "}";
        var root = new ConfigurationBuilder()
            .AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json)))
            .Build();
        Settings = root.GetSection("Settings");

        // A new GUID per probe keeps concurrent probes from sharing a folder, e.g.
        // "selravo-collector-probe-3f2a…".
        DataPath = Path.Combine(Path.GetTempPath(), $"selravo-collector-probe-{Guid.NewGuid():N}");
        Directory.CreateDirectory(DataPath);
    }

    public string Id { get; }
    public IConfigurationSection Settings { get; }
    public ILoggerFactory LoggerFactory { get; }
    public string DataPath { get; }
    public string CertificatesPath { get; }
    public IPluginHealthReporter Health => NullPluginHealthReporter.Instance;

    /// <summary>
    /// Probe settings have no reload source, so the handler never fires.
    /// </summary>
    public IDisposable OnConfigChange(Action<IConfiguration> handler) => NoOp.Instance;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Deletion failures are swallowed, so the temporary folder may remain.
        try { Directory.Delete(DataPath, recursive: true); } catch { }
    }

    private sealed class NoOp : IDisposable
    {
        public static readonly NoOp Instance = new();
        public void Dispose() { }
    }
}
