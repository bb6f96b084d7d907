using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.MQTT;

/// <summary>
/// Runtime form of a MQTT egress plugin instance — one per MQTT broker connection.
/// </summary>
/// <remarks>
/// Each configured Atlas subscription contributes one published message per decoded row to the
/// destination topic rendered from its topic template. <see cref="Target"/> exposes the
/// <see cref="IEgressTarget"/> that the bridge engine uses to drive egress without knowing the
/// underlying transport. When configuration changes, <see cref="Subscriptions"/> are rebuilt, the
/// writer is updated, and <see cref="SubscriptionsChanged"/> is raised so the bridge engine can resubscribe.
/// </remarks>
internal sealed class MqttEgressInstance : IBridgePlugin, IAsyncDisposable, IConnectablePlugin
{
    private readonly IBridgePluginContext _context;
    private readonly MqttNetPublisher _publisher;
    private readonly MqttEgressWriter _writer;
    private readonly ILogger _log;
    private readonly IDisposable _configChange;
    /// <summary>
    /// Volatile because the config-change callback swaps in a new list while the bridge engine
    /// reads Subscriptions. The list is replaced whole and never mutated, so a reader sees either
    /// the old list or the new one.
    /// </summary>
    private volatile IReadOnlyList<EgressSubscription> _subscriptions;

    public MqttEgressInstance(
        IBridgePluginContext context,
        MqttEgressOptions options,
        ILogger log)
    {
        _context = context;
        _log = log;
        Id = context.Id;
        // The publisher must exist before the writer, which takes it.
        _publisher = new MqttNetPublisher(log, context.Connection);
        _writer = new MqttEgressWriter(options, _publisher, log);
        _subscriptions = BuildSubscriptions(options);
        // Warnings are only logged. A subscription that draws warnings still loads; only a missing
        // Mode drops it.
        LogConfigWarnings(options);

        _configChange = context.OnConfigChange(section =>
        {
            var newOptions = PluginSettings.BindSettings<MqttEgressOptions>(section);
            // The writer gets the new options before the subscriptions are rebuilt and the event
            // fires, so a resubscribing engine already finds the writer on the new settings.
            _writer.UpdateConfig(newOptions);
            _subscriptions = BuildSubscriptions(newOptions);
            LogConfigWarnings(newOptions);
            _log.LogInformation(
                "MQTT egress instance '{Id}' reloaded; now {Count} subscription(s).",
                Id, _subscriptions.Count);
            // Raised only after _subscriptions is replaced, so handlers that read Subscriptions
            // see the new list.
            SubscriptionsChanged?.Invoke(this);
        });
    }

    public string Id { get; }

    /// <inheritdoc/>
    public IEgressTarget Target => _writer;

    /// <inheritdoc/>
    public IReadOnlyList<EgressSubscription> Subscriptions => _subscriptions;

    /// <inheritdoc/>
    public event Action<IBridgePlugin>? SubscriptionsChanged;

    /// <summary>
    /// Nothing to start here; publishing is driven through Target.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
        => _publisher.ProbeAsync(_writer.Connection, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        // Stop reload callbacks first so that no reload begins after the publisher is disposed.
        _configChange.Dispose();
        await _publisher.DisposeAsync().ConfigureAwait(false);
    }

    private IReadOnlyList<EgressSubscription> BuildSubscriptions(MqttEgressOptions options)
    {
        var list = new List<EgressSubscription>(options.Subscriptions.Count);
        foreach (var (name, opt) in options.Subscriptions)
        {
            // A subscription with no Mode is skipped rather than failing the instance; the others
            // still load.
            if (!MqttEgressSubscriptionConverter.TryToEgressSubscription(name, opt, out var sub))
            {
                _log.LogWarning(
                    "MQTT egress instance '{Id}': subscription '{Name}' has no Mode set; skipping.",
                    Id, name);
                continue;
            }

            // sub is non-null whenever the conversion returns true.
            list.Add(sub!);
        }

        return list;
    }

    /// <summary>
    /// Logs a warning for each configuration issue <see cref="MqttEgressValidator"/> finds in a subscription
    /// — an empty topic, a wildcard in the topic or a mode/URI mismatch that would otherwise show only at runtime.
    /// </summary>
    private void LogConfigWarnings(MqttEgressOptions options)
    {
        foreach (var (name, subscription) in options.Subscriptions)
        {
            foreach (var warning in MqttEgressValidator.Validate(subscription, name))
            {
                _log.LogWarning("MQTT egress instance '{Id}': {Warning}", Id, warning);
            }
        }
    }
}
