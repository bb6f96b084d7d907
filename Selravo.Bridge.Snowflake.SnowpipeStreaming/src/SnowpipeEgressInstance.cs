using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

/// <summary>
/// A live Snowpipe Streaming egress instance: the egress target is the live <see cref="SnowpipeEgressWriter"/>,
/// its connection check is <see cref="SnowpipeConnectionCheck"/>, and subscriptions mirror the options dictionary.
/// Channel open happens on first write (see <see cref="SnowpipeRestClient"/>).
/// </summary>
internal sealed class SnowpipeEgressInstance : IBridgePlugin, IConnectablePlugin
{
    private readonly SnowpipeRestClient _client;
    private readonly SnowpipeEgressWriter _writer;
    private readonly ILogger _log;
    private readonly IDisposable _configChange;
    private volatile IReadOnlyList<EgressSubscription> _subscriptions;
    private volatile SnowpipeConnectionSettings _connection;

    /// <summary>
    /// <c>DateTime.UtcNow.Ticks</c> until which a previous <see cref="PluginConnectionState.Connected"/> result
    /// is trusted without re-running the check. 0 on a fresh instance, so the first probe always checks;
    /// cleared on a settings reload.
    /// </summary>
    private long _passedUntilTicks;

    /// <summary>Builds an instance over the plugin's context and parsed options.</summary>
    public SnowpipeEgressInstance(IBridgePluginContext context, SnowpipeEgressOptions options, ILogger log)
    {
        _log = log;
        // Volatile fields let a probe or write read settings replaced by a reload on another
        // thread without a lock.
        _connection = SnowpipeConnectionSettings.FromOptions(options);
        Id = context.Id;

        _client = new SnowpipeRestClient(log);
        _writer = new SnowpipeEgressWriter(options, _client, log);
        _subscriptions = BuildSubscriptions(options);
        LogConfigWarnings(options);

        // New/removed subscriptions or channel names through the settings pane rebuild the bridge's subscription index.
        _configChange = context.OnConfigChange(section =>
        {
            var updated = section.BindSettings<SnowpipeEgressOptions>();
            _writer.UpdateConfig(updated);
            _connection = SnowpipeConnectionSettings.FromOptions(updated);
            // Reset to 0 so that the next probe runs a real check against the new connection
            // settings.
            Interlocked.Exchange(ref _passedUntilTicks, 0);   // force a re-probe despite the cache
            _subscriptions = BuildSubscriptions(updated);
            LogConfigWarnings(updated);
            _log.LogInformation("Snowpipe egress instance '{Id}' reloaded; now {Count} subscription(s).",
                Id, _subscriptions.Count);
            SubscriptionsChanged?.Invoke(this);
        });
    }

    /// <inheritdoc />
    public string Id { get; }

    /// <summary>The live Snowpipe target.</summary>
    public IEgressTarget Target => _writer;

    /// <inheritdoc />
    public IReadOnlyList<EgressSubscription> Subscriptions => _subscriptions;

    /// <inheritdoc />
    public event Action<IBridgePlugin>? SubscriptionsChanged;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Runs the explicit connection check.</summary>
    /// <remarks>
    /// A <c>Connected</c> result is cached for <see cref="SnowpipeConnectionCheck.PassTtl"/>; every other result
    /// is re-checked on the next probe.
    /// </remarks>
    public async Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
    {
        // Ticks are read and written with Interlocked because a 64-bit field can tear on 32-bit
        // platforms.
        if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _passedUntilTicks))
        {
            return PluginConnectionResult.Connected;
        }

        var result = await SnowpipeConnectionCheck.CheckAsync(_client, _connection, cancellationToken)
            .ConfigureAwait(false);
        // Only a Connected result is cached; failures are re-checked on every probe so recovery
        // shows up promptly.
        if (result.State == PluginConnectionState.Connected)
        {
            Interlocked.Exchange(ref _passedUntilTicks, (DateTime.UtcNow + SnowpipeConnectionCheck.PassTtl).Ticks);
        }
        return result;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The config subscription is disposed before the client so a late reload cannot act on a
        // disposed client.
        _configChange.Dispose();
        await _client.DisposeAsync().ConfigureAwait(false);
    }

    private IReadOnlyList<EgressSubscription> BuildSubscriptions(SnowpipeEgressOptions options)
    {
        var result = new List<EgressSubscription>(options.Subscriptions.Count);
        foreach (var (name, sub) in options.Subscriptions)
        {
            // Subscriptions that fail to convert are left out of the list with a warning instead
            // of failing the whole instance.
            if (SnowpipeEgressSubscriptionConverter.TryToEgressSubscription(name, sub, out var egress))
            {
                result.Add(egress);
            }
            else
            {
                _log.LogWarning("Snowpipe egress instance '{Id}': subscription '{Name}' has no Mode set; skipping.",
                    Id, name);
            }
        }
        return result;
    }

    /// <summary>Operator-facing warnings about obviously-malformed or self-overlapping configuration.</summary>
    private void LogConfigWarnings(SnowpipeEgressOptions options)
    {
        foreach (var warning in SnowpipeEgressValidator.ValidateConnection(options))
        {
            _log.LogWarning("Snowpipe egress instance '{Id}': {Warning}", Id, warning);
        }
        foreach (var (name, sub) in options.Subscriptions)
        {
            foreach (var warning in SnowpipeEgressValidator.Validate(sub, name))
            {
                _log.LogWarning("Snowpipe egress instance '{Id}': {Warning}", Id, warning);
            }
        }
    }
}
