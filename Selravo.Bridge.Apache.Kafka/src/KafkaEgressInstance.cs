/*
 * Runs one Kafka egress instance. The constructor builds a ConfluentKafkaProducer, a
 * KafkaEgressWriter over it, the connection settings and the subscription list from the bound
 * options. Each config change rebuilds these values in place, logs validation warnings and raises
 * SubscriptionsChanged. ProbeConnectionAsync tests whatever connection settings are current when
 * it is called. Disposal removes the config-change registration before it disposes the producer.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// A live Kafka egress instance: one cluster, one writer, and the subscription set
/// it publishes.
/// </summary>
internal sealed class KafkaEgressInstance : IBridgePlugin, IConnectablePlugin
{
    private readonly ConfluentKafkaProducer _producer;
    private readonly KafkaEgressWriter _writer;
    private readonly ILogger _log;
    private readonly IDisposable _configChange;

    /// <summary>
    /// Both fields are volatile because the config-change callback replaces them while
    /// Subscriptions or ProbeConnectionAsync may read them on other threads. Each reload assigns a
    /// new list or settings object rather than changing the old one, so a reader sees either the
    /// old value or the new one.
    /// </summary>
    private volatile IReadOnlyList<EgressSubscription> _subscriptions;
    private volatile KafkaConnectionSettings _connection;

    public KafkaEgressInstance(IBridgePluginContext context, KafkaEgressOptions options, ILogger log)
    {
        _log = log;
        _connection = KafkaConnectionSettings.FromOptions(options);
        // Id is set before BuildSubscriptions and LogConfigWarnings run, because both put it in
        // their warnings.
        Id = context.Id;
        _producer = new ConfluentKafkaProducer(log);
        _writer = new KafkaEgressWriter(options, _producer, log);
        _subscriptions = BuildSubscriptions(options);

        LogConfigWarnings(options);

        // The registration handle is kept in _configChange so that DisposeAsync can remove it.
        _configChange = context.OnConfigChange(section =>
        {
            // An instance lifecycle rebind: replace this instance's settings in place.
            var options = PluginSettings.BindSettings<KafkaEgressOptions>(section);

            // The writer gets the new options first and the event fires last, so a handler that
            // reads Subscriptions sees the rebuilt list.
            _writer.UpdateConfig(options);
            _connection = KafkaConnectionSettings.FromOptions(options);
            _subscriptions = BuildSubscriptions(options);
            LogConfigWarnings(options);

            log.LogInformation("Kafka egress instance '{Id}' reloaded; now {Count} subscription(s).", Id, _subscriptions.Count);
            SubscriptionsChanged?.Invoke(this);
        });
    }

    public string Id { get; }
    public IEgressTarget Target => _writer;
    public IReadOnlyList<EgressSubscription> Subscriptions => _subscriptions;
    public event Action<IBridgePlugin>? SubscriptionsChanged;

    /// <summary>
    /// There is nothing to start, because the producer and writer already exist from the
    /// constructor.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// _connection is read when the call is made, so a probe after a reload uses the reloaded
    /// settings with the default metadata timeout.
    /// </summary>
    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken) =>
        KafkaConnectionCheck.CheckAsync(_connection, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        // The registration is removed first, so no reload can run against a producer that is being
        // disposed.
        _configChange.Dispose();
        await _producer.DisposeAsync().ConfigureAwait(false);
    }

    private IReadOnlyList<EgressSubscription> BuildSubscriptions(KafkaEgressOptions options)
    {
        // The list may end up shorter than the dictionary, because rejected entries are skipped
        // with a warning. An empty dictionary gives an empty list.
        var subs = new List<EgressSubscription>(options.Subscriptions.Count);

        foreach (var (name, opts) in options.Subscriptions)
        {
            if (KafkaEgressSubscriptionConverter.TryToEgressSubscription(name, opts, out var sub))
                subs.Add(sub);
            else
                _log.LogWarning("Kafka egress instance '{Id}': subscription '{Name}' has no Mode set; skipping.", Id, name);
        }

        return subs;
    }

    private void LogConfigWarnings(KafkaEgressOptions options)
    {
        // Warnings are only logged; they do not stop construction or a reload.
        foreach (var warning in KafkaEgressValidator.ValidateConnection(options))
            _log.LogWarning("Kafka egress instance '{Id}': {Warning}", Id, warning);

        foreach (var (name, sub) in options.Subscriptions)
        {
            foreach (var warning in KafkaEgressValidator.Validate(sub, name))
                _log.LogWarning("Kafka egress instance '{Id}': {Warning}", Id, warning);
        }
    }
}
