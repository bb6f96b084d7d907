using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Plugins;

/// <summary>
/// The context a probe (Test or Preview) runs against: the candidate settings as its section, no health
/// reporting, no lifetime, and no configuration watches.
/// </summary>
internal sealed class ConnectorProbeContext : IConnectorPluginContext
{
    private readonly Func<HostPulseIdentity?>? _hostIdentity;

    public ConnectorProbeContext(
        string instanceId,
        string? candidateSettingsJson,
        ILoggerFactory loggerFactory,
        string? certificatesPath,
        string? alias = null,
        Func<HostPulseIdentity?>? hostIdentity = null)
    {
        CertificatesPath = certificatesPath;
        Id = instanceId;
        Alias = string.IsNullOrWhiteSpace(alias) ? null : alias;
        LoggerFactory = loggerFactory;
        _hostIdentity = hostIdentity;

        // Nothing supplied reads as an empty section.
        var json = string.IsNullOrWhiteSpace(candidateSettingsJson) ? "{}" : candidateSettingsJson;
        // The section is built once from an in-memory copy and has no file behind it, so it never
        // reloads. That is why OnConfigChange can safely return a no-op.
        Section = new ConfigurationBuilder()
            .AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json)))
            .Build();
    }

    public string Id { get; }

    public string? Alias { get; }

    public IConfiguration Section { get; }

    public ILoggerFactory LoggerFactory { get; }

    public string? CertificatesPath { get; }

    public HostPulseIdentity? HostIdentity => _hostIdentity?.Invoke();

    public IPluginHealthReporter Health => NullPluginHealthReporter.Instance;

    // A probe is bounded by its caller's token, not by an instance lifetime.
    public CancellationToken Lifetime => CancellationToken.None;

    // A probe reads its settings once; there is nothing to watch.
    public IDisposable OnConfigChange(Action<IConfiguration> handler) => NoopRegistration.Instance;

    private sealed class NoopRegistration : IDisposable
    {
        /// <summary>
        /// There is one shared instance because disposing it does nothing, so any number of callers
        /// can hold it and dispose it.
        /// </summary>
        public static readonly NoopRegistration Instance = new();

        public void Dispose()
        {
        }
    }
}
