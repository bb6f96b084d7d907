using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Plugins;

/// <summary>
/// The host-side services handed to a connector plugin. A service object, not a request: built once per
/// instance and shared until the instance winds down, when <see cref="Dispose"/> both releases the watches
/// and cancels <see cref="Lifetime"/> — the single teardown signal for everything the instance started.
/// </summary>
internal sealed class ConnectorPluginContext : IConnectorPluginContext, IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly List<IDisposable> _subscriptions = new();
    private readonly Func<string?>? _name;
    private readonly Func<HostPulseIdentity?>? _hostIdentity;
    private bool _disposed;

    public ConnectorPluginContext(
        string instanceId,
        IConfiguration section,
        ILoggerFactory loggerFactory,
        string? certificatesPath,
        string? alias = null,
        IPluginHealthReporter? health = null,
        IPluginConnectionReporter? connection = null,
        Func<HostPulseIdentity?>? hostIdentity = null,
        Func<string?>? name = null)
    {
        _name = name;
        Id = instanceId;
        Section = section;
        LoggerFactory = loggerFactory;
        CertificatesPath = certificatesPath;
        Health = health ?? NullPluginHealthReporter.Instance;
        Connection = connection ?? NullPluginConnectionReporter.Instance;
        _hostIdentity = hostIdentity;
        // Collapsed once here: whitespace is "no alias".
        Alias = string.IsNullOrWhiteSpace(alias) ? null : alias;
    }

    public string Id { get; }

    public string? Alias { get; }

    // The instance's current configured Name, resolved through the callback the host supplied. The
    // null-or-blank ⇒ null collapse happens here, before a plugin could see it, so a plugin never receives
    // a whitespace Name.
    public string? Name
    {
        get
        {
            // The callback runs on every read, so a rename is visible without rebuilding the
            // context.
            var raw = _name?.Invoke();
            return string.IsNullOrWhiteSpace(raw) ? null : raw;
        }
    }

    public IConfiguration Section { get; }

    public ILoggerFactory LoggerFactory { get; }

    // The directory holding the host's certificate files.
    public string? CertificatesPath { get; }

    public IPluginHealthReporter Health { get; }

    public IPluginConnectionReporter Connection { get; }

    // Cancelled by Dispose (or CancelLifetime) — the one teardown signal a long-lived operation
    // (reconnect backoff, draining an ingest queue) observes.
    public CancellationToken Lifetime => _lifetime.Token;

    // The observation the host makes of itself, read through a callback at each access so it reflects the
    // host's current state. null when no callback was wired.
    public HostPulseIdentity? HostIdentity => _hostIdentity?.Invoke();

    public IDisposable OnConfigChange(Action<IConfiguration> handler)
    {
        // A watch added after Dispose would never be released, because Dispose has already cleared
        // the list, so a late call throws instead.
        if (_disposed) throw new ObjectDisposedException(nameof(ConnectorPluginContext));

        // ChangeToken.OnChange re-fetches the reload token after each fire, so the handler runs
        // for every later reload and not only the first. The returned registration ends the watch.
        var subscription = ChangeToken.OnChange(
            () => Section.GetReloadToken(),
            () =>
            {
                // A reload can fire while Dispose is in progress or after it; the flag check keeps
                // a handler from running against a context that is being torn down.
                if (_disposed) return;

                try
                {
                    handler(Section);
                }
                catch (Exception ex)
                {
                    // A misbehaving handler must not tear the watch down; later edits should still be heard.
                    var logger = LoggerFactory.CreateLogger($"Selravo.Connect.Instance[{Id}]");
                    logger.LogError(ex, "Plugin threw while applying a configuration change: {Exception}", ex.Message);
                }
            });

        // Kept so that Dispose can stop every watch. The same object is handed back so a plugin
        // can also end its own watch sooner.
        _subscriptions.Add(subscription);
        return subscription;
    }

    // Cancels the lifetime without releasing the watches; a no-op once disposed.
    public void CancelLifetime()
    {
        if (_disposed) return;

        // The catch covers a race in which Dispose has already released the source between the
        // flag check and this call.
        try { _lifetime.Cancel(); } catch (ObjectDisposedException) { } // already torn down
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so a repeat Dispose or a reload that fires during teardown
        // returns at once and does not touch the subscriptions or the source.
        _disposed = true;

        // Every subscription is stopped; a fault in one must not keep the others alive.
        foreach (var subscription in _subscriptions)
        {
            try { subscription.Dispose(); }
            catch { /* nothing to do on a fault. */ }
        }
        _subscriptions.Clear();

        // The lifetime is cancelled only after the watches are stopped, so a handler cannot start
        // fresh work against a token that has just fired. Cancel comes before Dispose so that
        // observers see cancellation rather than a disposed source.
        try { _lifetime.Cancel(); } catch (ObjectDisposedException) { }
        _lifetime.Dispose();
    }
}
