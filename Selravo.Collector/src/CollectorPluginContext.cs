/*
 * Supplies a collector plugin with its instance id, settings section, logger factory, folder paths
 * and reporters, substituting shared null reporters when none are given. OnConfigChange attaches a
 * handler to every reload of the settings section and records the registration, and Dispose sets a
 * flag and disposes all recorded registrations. Registrations requested after Dispose get an inert
 * token and are never tracked.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector;

/// <summary>
/// Concrete <see cref="ICollectorPluginContext"/> handed to collector plugins. Distinct
/// from the Historian context so each SDK type stays compile-pinned; they share only the
/// <see cref="IConfigurablePluginContext"/> watcher surface.
/// </summary>
internal sealed class CollectorPluginContext : ICollectorPluginContext
{
    /// <summary>
    /// Live change-token registrations, which Dispose releases so that their handlers stop firing.
    /// </summary>
    private readonly List<IDisposable> _registrations = new();
    private bool _disposed;

    public CollectorPluginContext(
        string instanceId,
        IConfigurationSection settings,
        ILoggerFactory loggerFactory,
        string dataPath,
        string certificatesPath,
        IPluginHealthReporter? health = null,
        IPluginConnectionReporter? connection = null)
    {
        Id = instanceId;
        Settings = settings;
        LoggerFactory = loggerFactory;
        DataPath = dataPath;
        CertificatesPath = certificatesPath;
        // Health and Connection are never null, so callers need no null checks.
        Health = health ?? NullPluginHealthReporter.Instance;
        Connection = connection ?? NullPluginConnectionReporter.Instance;
    }

    public string Id { get; }
    public IConfigurationSection Settings { get; }
    public ILoggerFactory LoggerFactory { get; }
    public string DataPath { get; }
    public string CertificatesPath { get; }

    public IPluginHealthReporter Health { get; }
    public IPluginConnectionReporter Connection { get; }

    /// <summary>Fires on each reload of <c>Settings</c> until disposed.</summary>
    public IDisposable OnConfigChange(Action<IConfiguration> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (_disposed) return NoOp.Instance;

        // ChangeToken.OnChange fetches a fresh reload token after each fire, so the handler runs
        // on every reload, not only the first.
        var registration = ChangeToken.OnChange(
            () => Settings.GetReloadToken(),
            () =>
            {
                // A throwing handler is logged under the instance-scoped category instead of
                // propagating out of the reload callback.
                try { handler(Settings); }
                catch (Exception ex)
                {
                    LoggerFactory.CreateLogger($"Selravo.Collector.Instance[{Id}]")
                        .LogError(ex, "Plugin threw while applying a configuration change: {Exception}", ex.Message);
                }
            });

        _registrations.Add(registration);
        return registration;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Each registration is disposed on its own with errors swallowed, so one failure cannot
        // skip the rest.
        foreach (var r in _registrations) { try { r.Dispose(); } catch { } }
        _registrations.Clear();
    }

    /// <summary>
    /// Stateless placeholder returned when OnConfigChange is called after Dispose.
    /// </summary>
    private sealed class NoOp : IDisposable
    {
        public static readonly NoOp Instance = new();
        public void Dispose() { }
    }
}
