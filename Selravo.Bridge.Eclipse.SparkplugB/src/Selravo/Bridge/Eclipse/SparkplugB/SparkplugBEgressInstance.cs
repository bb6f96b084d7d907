/*
 * Runs one Sparkplug B egress instance: the constructor builds a session from the Group ID, Edge
 * Node ID and retain flag, a publisher over that session tied to the context's lifetime and
 * connection, and a writer that serves as the egress target. Subscriptions are converted from the
 * options and held in a field that a config-change callback replaces wholesale, after which
 * SubscriptionsChanged asks listeners to re-read them. The session is never rebuilt, so identity
 * edits only log a warning. Disposal unhooks the config callback before disposing the publisher.
 */
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>
/// A live Sparkplug B Edge Node: the egress target is the <see cref="SparkplugBEgressWriter"/>, which publishes
/// through one <see cref="MqttNetSparkplugPublisher"/> session (NBIRTH/DBIRTH, DDATA, rebirth on NCMD).
/// The Edge Node identity (Group ID, Edge Node ID) is fixed for the instance's life.
/// </summary>
internal sealed class SparkplugBEgressInstance : IBridgePlugin, IAsyncDisposable, IConnectablePlugin
{
    private readonly MqttNetSparkplugPublisher _publisher;
    private readonly SparkplugBEgressWriter _writer;
    private readonly ILogger _log;
    private readonly IDisposable _configChange;
    /// <summary>
    /// Replaced whole and never changed after assignment, so a reader of Subscriptions on another
    /// thread sees either the complete old list or the complete new one.
    /// </summary>
    private volatile IReadOnlyList<EgressSubscription> _subscriptions;

    public SparkplugBEgressInstance(IBridgePluginContext context, SparkplugBEgressOptions options, ILogger log)
    {
        _log = log;
        Id = context.Id;
        var session = new SparkplugSession(options.GroupId, options.EdgeNodeId, options.RetainBirths);
        _publisher = new MqttNetSparkplugPublisher(session, log, context.Lifetime, context.Connection);
        _writer = new SparkplugBEgressWriter(options, _publisher, log);
        _subscriptions = BuildSubscriptions(options);
        LogConfigWarnings(options);

        _configChange = context.OnConfigChange(section =>
        {
            // The captured original options stay the comparison base, so the identity warning
            // repeats on every reload until the instance restarts.
            var updated = PluginSettings.BindSettings<SparkplugBEgressOptions>(section);
            if (!string.Equals(updated.GroupId, options.GroupId, StringComparison.Ordinal)
                || !string.Equals(updated.EdgeNodeId, options.EdgeNodeId, StringComparison.Ordinal))
            {
                _log.LogWarning(
                    "Sparkplug egress instance '{Id}': the Edge Node identity changed; it takes effect when the instance restarts.", Id);
            }
            // The writer gets the whole new options before the subscription list is swapped and
            // listeners are notified.
            _writer.UpdateConfig(updated);
            _subscriptions = BuildSubscriptions(updated);
            LogConfigWarnings(updated);
            _log.LogInformation("Sparkplug egress instance '{Id}' reloaded; now {Count} subscription(s).",
                Id, _subscriptions.Count);
            SubscriptionsChanged?.Invoke(this);
        });
    }

    public string Id { get; }

    public IEgressTarget Target => _writer;

    public IReadOnlyList<EgressSubscription> Subscriptions => _subscriptions;

    public event Action<IBridgePlugin>? SubscriptionsChanged;

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Probes use the writer's current connection settings, so a reloaded host or port is what gets
    /// tested.
    /// </summary>
    public Task<PluginConnectionResult> ProbeConnectionAsync(CancellationToken cancellationToken)
        => _publisher.ProbeAsync(_writer.Connection, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        _configChange.Dispose();
        await _publisher.DisposeAsync().ConfigureAwait(false);
    }

    private IReadOnlyList<EgressSubscription> BuildSubscriptions(SparkplugBEgressOptions options)
    {
        var list = new List<EgressSubscription>(options.Subscriptions.Count);
        foreach (var (name, opt) in options.Subscriptions)
        {
            // Entries the converter rejects are dropped with a warning, so one bad subscription
            // does not keep the others from loading; when it returns true, sub is non-null.
            if (SparkplugBEgressSubscriptionConverter.TryToEgressSubscription(name, opt, out var sub))
            {
                list.Add(sub!);
            }
            else
            {
                _log.LogWarning("Sparkplug egress instance '{Id}': subscription '{Name}' has no Mode set; skipping.", Id, name);
            }
        }
        return list;
    }

    private void LogConfigWarnings(SparkplugBEgressOptions options)
    {
        // Validation problems are only logged; the instance keeps running with the options as
        // given.
        foreach (var warning in SparkplugBEgressValidator.ValidateIdentity(options.GroupId, options.EdgeNodeId))
        {
            _log.LogWarning("Sparkplug egress instance '{Id}': {Warning}", Id, warning);
        }
        foreach (var (name, subscription) in options.Subscriptions)
        {
            foreach (var warning in SparkplugBEgressValidator.Validate(subscription, name))
            {
                _log.LogWarning("Sparkplug egress instance '{Id}': {Warning}", Id, warning);
            }
        }
    }
}
