using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Microsoft.EventHubs;

/// <summary>
/// One configured Event Hubs egress instance. Owns the live <see cref="EventHubsEgressWriter"/>
/// and the <see cref="EventHubsSdkProducer"/> it writes through, and rebuilds its subscription
/// set in place when the host's configuration changes.
/// </summary>
internal sealed class EventHubsEgressInstance : IBridgePlugin, IConnectablePlugin
{
    private readonly EventHubsSdkProducer _producer;
    private readonly EventHubsEgressWriter _writer;
    private readonly ILogger _log;
    private readonly IDisposable _configChange;

    /// <summary>Replaced wholesale on reload, hence <c>volatile</c>.</summary>
    private volatile IReadOnlyList<EgressSubscription> _subscriptions;

    /// <summary>
    /// The connection the <em>current configuration</em> implies, replaced on the same reload
    /// as the subscriptions; the connection probe judges this snapshot.
    /// </summary>
    private volatile EventHubsConnectionSettings _connection;

    /// <summary>
    /// The options the <em>current configuration</em> holds, for the same reason as
    /// <see cref="_connection"/>: the connection probe judges the same namespace default and
    /// subscription set.
    /// </summary>
    private volatile EventHubsEgressOptions _options;

    public EventHubsEgressInstance(IBridgePluginContext context, EventHubsEgressOptions options, ILogger log)
    {
        _log = log;
        _connection = EventHubsConnectionSettings.FromOptions(options);
        _options = options;
        Id = context.Id;

        _producer = new EventHubsSdkProducer(log);
        _writer = new EventHubsEgressWriter(options, _producer, log);
        _subscriptions = BuildSubscriptions(options);
        LogConfigWarnings(options);

        // Reload order: the writer takes the new options before the new subscription list is
        // published, and the host is notified last, so it reads a list the writer is already
        // configured for.
        _configChange = context.OnConfigChange(section =>
        {
            // Each reload binds a fresh options object from the section rather than mutating the
            // previous one.
            EventHubsEgressOptions updated = PluginSettings.BindSettings<EventHubsEgressOptions>(section);
            _writer.UpdateConfig(updated);
            _connection = EventHubsConnectionSettings.FromOptions(updated);
            _options = updated;

            _subscriptions = BuildSubscriptions(updated);
            LogConfigWarnings(updated);
            _log.LogInformation(
                "Event Hubs egress instance '{Id}' reloaded; now {Count} subscription(s).",
                Id,
                _subscriptions.Count);

            // Tell the host the subscription set changed so it sees the new subscriptions.
            SubscriptionsChanged?.Invoke(this);
        });
    }

    public string Id { get; }

    public IEgressTarget Target => _writer;

    public IReadOnlyList<EgressSubscription> Subscriptions => _subscriptions;

    public event Action<IBridgePlugin>? SubscriptionsChanged;

    public Task StartAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Hubs are computed at probe time from the current options and the hubs the producer has
    /// opened, so templated hubs appear only after rows have rendered them.
    /// </summary>
    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
        => EventHubsConnectionCheck.CheckAsync(_connection,
            EventHubsConnectionCheck.HubsInUse(_options, _producer.OpenHubs), cancellationToken);

    public async ValueTask DisposeAsync()
    {
        // The reload callback is unregistered before the producer is disposed.
        _configChange.Dispose();
        await _producer.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Converts configuration options to egress subscriptions, skipping any that have no mode.
    /// </summary>
    private IReadOnlyList<EgressSubscription> BuildSubscriptions(EventHubsEgressOptions options)
    {
        // Capacity assumes every subscription converts; skipped ones leave the list shorter.
        var subs = new List<EgressSubscription>(options.Subscriptions.Count);
        foreach (var (name, sub) in options.Subscriptions)
        {
            if (EventHubsEgressSubscriptionConverter.TryToEgressSubscription(name, sub, out EgressSubscription egress))
            {
                subs.Add(egress);
            }
            else
            {
                // Runs on every build, so a skipped subscription is warned about at construction
                // and again on each reload.
                _log.LogWarning(
                    "Event Hubs egress instance '{Id}': subscription '{Name}' has no Mode set; skipping.",
                    Id,
                    name);
            }
        }
        return subs;
    }

    /// <summary>
    /// Logs every validation result as a warning. Logging fires once at construction and
    /// once per reload.
    /// </summary>
    private void LogConfigWarnings(EventHubsEgressOptions options)
    {
        foreach (string warning in EventHubsEgressValidator.ValidateConnection(options))
        {
            _log.LogWarning("Event Hubs egress instance '{Id}': {Warning}", Id, warning);
        }

        foreach (var (name, sub) in options.Subscriptions)
        {
            // Each subscription is validated against the namespace default, which matters for
            // those leaving their hub blank.
            foreach (string warning in EventHubsEgressValidator.Validate(sub, options.DefaultEventHubName, name))
            {
                _log.LogWarning("Event Hubs egress instance '{Id}': {Warning}", Id, warning);
            }
        }
    }
}
