using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Logging;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Plugins;

/// <summary>
/// The <see cref="IBridgePluginContext"/> a Bridge plugin gets per instance: its id, its
/// configuration section, a logger factory bound to the instance, health and connection
/// reporters, and a lifetime token cancelled when the instance is torn down.
/// </summary>
internal sealed class BridgePluginContext : IBridgePluginContext, IConfigurablePluginContext, IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly List<IDisposable> _subscriptions = [];
    private bool _disposed;

    public BridgePluginContext(
        string instanceId, IConfiguration section, ILoggerFactory loggerFactory,
        IPluginHealthReporter? health = null, IPluginConnectionReporter? connection = null)
    {
        Id = instanceId;
        Section = section;
        LoggerFactory = loggerFactory;
        Health = health ?? NullPluginHealthReporter.Instance;
        Connection = connection ?? NullPluginConnectionReporter.Instance;
    }

    public string Id { get; }
    public IConfiguration Section { get; }
    public ILoggerFactory LoggerFactory { get; }
    public IPluginHealthReporter Health { get; }

    /// <summary>
    /// The instance's connection reporter; the null reporter when none was given.
    /// </summary>
    public IPluginConnectionReporter Connection { get; }

    /// <summary>
    /// Cancelled by <see cref="CancelLifetime"/> when the deployer reverts this instance,
    /// which happens before <see cref="Dispose"/> disposes the source.
    /// </summary>
    public CancellationToken Lifetime => _lifetime.Token;

    /// <summary>
    /// Re-invokes <paramref name="handler"/> on each reload of the instance's section until
    /// the context is disposed; a handler that throws is logged.
    /// </summary>
    public IDisposable OnConfigChange(Action<IConfiguration> handler)
    {
        // A disposed context has already cleared its subscriptions, so a late registration would
        // never be released.
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(BridgePluginContext));
        }

        var registration = ChangeToken.OnChange(
            () => Section.GetReloadToken(),
            () =>
            {
                // Guards a reload that fires while Dispose is running, before its registration is
                // removed.
                if (_disposed)
                {
                    return;
                }
                try
                {
                    handler(Section);
                }
                catch (Exception ex)
                {
                    // A logger is made per fault, naming the instance id, so a plugin's bad
                    // handler cannot stop later reloads.
                    LoggerFactory.CreateLogger($"Selravo.Bridge.Instance[{Id}]")
                        .LogError(ex, "Plugin threw while applying a configuration change: {Exception}", ex.Message);
                }
            });

        // Kept so Dispose can release every registration, even those the plugin never disposes
        // itself.
        _subscriptions.Add(registration);
        return registration;
    }

    /// <summary>
    /// Asks the plugin to stop at its next cancellation check without freeing the source,
    /// which a config-reload worker thread may still be reading; the deployer calls this
    /// before <see cref="Dispose"/> so the worker exits on a closed client.
    /// </summary>
    public void CancelLifetime()
    {
        // After Dispose the source is gone; the lifetime was already cancelled there.
        if (_disposed)
        {
            return;
        }

        try
        {
            _lifetime.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Disposed by a racing teardown: the lifetime has already closed.
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        foreach (var sub in _subscriptions)
        {
            // One failing registration must not stop the others or the cancel below from running.
            try { sub.Dispose(); } catch { }
        }
        _subscriptions.Clear();

        try
        {
            _lifetime.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already torn down by a racing teardown.
        }
        // Disposed last, after the cancel, so callbacks see a cancelled token rather than a
        // disposed source.
        _lifetime.Dispose();
    }
}

/// <summary>
/// A bare <see cref="IBridgePluginContext"/> used to probe candidate settings: the
/// candidate JSON is the section root, with the null health reporter, no lifetime and
/// no change notifications.
/// </summary>
internal sealed class BridgeProbeContext : IBridgePluginContext, IConfigurablePluginContext
{
    public BridgeProbeContext(string instanceId, string candidateSettingsJson, ILoggerFactory loggerFactory)
    {
        Id = instanceId;
        LoggerFactory = loggerFactory;
        // The candidate JSON becomes the section root, unlike a deployed instance, which gets the
        // "config" child of its section; invalid JSON throws here.
        Section = new ConfigurationBuilder()
            .AddJsonStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(candidateSettingsJson)))
            .Build();
    }

    public string Id { get; }
    public IConfiguration Section { get; }
    public ILoggerFactory LoggerFactory { get; }
    public IPluginHealthReporter Health { get; } = NullPluginHealthReporter.Instance;

    /// <summary>The null token: a probe never affects a running instance.</summary>
    public CancellationToken Lifetime => CancellationToken.None;

    /// <summary>A probe never gets a notification, so this is the null registration.</summary>
    public IDisposable OnConfigChange(Action<IConfiguration> handler) => NoopSubscription.Instance;

    private sealed class NoopSubscription : IDisposable
    {
        public static readonly NoopSubscription Instance = new();
        public void Dispose() { }
    }
}
