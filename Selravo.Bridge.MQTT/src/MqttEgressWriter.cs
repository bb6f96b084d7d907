using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.MQTT;

/// <summary>
/// Egress sink that publishes every decoded row as a JSON message to an MQTT
/// broker, at a topic resolved from the subscription's topic template, with
/// QoS / retain per destination.
///
/// MQTT clients often read the latest value from the retained message on a topic.
/// When a retained subscription's topic moves, the retained message on the old
/// topic would otherwise linger, and MQTT has no built-in way to tell clients that
/// a value went away; hence the tombstones published to the previous topic.
/// </summary>
internal sealed class MqttEgressWriter : IEgressTarget
{
    private readonly IMqttPublisher _publisher;
    private readonly ILogger _log;

    /// <summary>
    /// This field is volatile so that a config swapped in by UpdateConfig is seen by batches that
    /// start on other threads.
    /// </summary>
    private volatile Config _config;

    /// <summary>
    /// Rowsets and type descriptions share this set, so whichever arrives first for a key is the
    /// only one that gets logged. The set works as a set; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _describedSubs = new(StringComparer.Ordinal);

    public MqttEgressWriter(MqttEgressOptions options, IMqttPublisher publisher, ILogger log)
    {
        _publisher = publisher;
        _log = log;
        _config = Config.From(options);
    }

    public MqttConnectionSettings Connection => _config.Connection;

    /// <summary>
    /// Reconfigures the sink in place. Every subscription is described again on
    /// its next rowset; remembered topics of removed subscriptions are forgotten.
    /// </summary>
    public void UpdateConfig(MqttEgressOptions options)
    {
        var old = _config;
        var @new = Config.From(options);
        // Readers copy _config into a local once per call, so a batch that is already running
        // keeps using the old snapshot from start to finish.
        _config = @new;
        // Clearing this makes every subscription log its first-rowset or description summary again
        // under the new config.
        _describedSubs.Clear();
        // This lets sanitising and unresolved-topic messages be logged again for the new
        // templates.
        _destinationLog.Clear();
        // Only keys that were mapped before and are now gone are dropped. Keys that are still
        // mapped keep their last topic, so a template change still tombstones the old topic on the
        // next publish. Keys unknown to the old config are also left alone.
        foreach (var key in _lastTopics.Keys)
        {
            if (old.BySubscriptionKey.ContainsKey(key.SubscriptionKey)
                && !@new.BySubscriptionKey.ContainsKey(key.SubscriptionKey))
            {
                _lastTopics.TryRemove(key, out _);
            }
        }
    }

    public async Task OnRowSetAsync(EgressBatch batch, CancellationToken ct)
    {
        var cfg = _config;
        // The mapping is checked before the empty-row check, so an unmapped subscription is warned
        // about even when its rowset has no rows.
        if (!cfg.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out var entry))
        {
            _log.LogWarning(
                "Received a rowset for subscription '{Key}' with no matching MQTT mapping; dropping {Rows} row(s).",
                batch.Subscription.Key, batch.Rows.RowCount);
            return;
        }
        if (batch.Rows.RowCount == 0)
        {
            return;
        }

        // Per subscription, first rowset only: log what Atlas actually sent us, which is
        // the fastest way to diagnose a column mismatch without capturing wire traffic.
        if (_describedSubs.TryAdd(batch.Subscription.Key, 0)
            && _log.IsEnabled(LogLevel.Information))
        {
            var columns = string.Join(", ", batch.Rows.Columns.Select(c => $"{c.PropertyUri} ({c.Type})"));
            _log.LogInformation(
                "Egress subscription [{Mode} {Property}] first rowset has {Count} column(s): {Columns}",
                batch.Subscription.Mode,
                batch.Subscription.PropertyUri ?? batch.Subscription.TypeUri,
                batch.Rows.Columns.Count,
                columns);
        }

        var messages = new List<MqttMessage>(batch.Rows.RowCount);
        foreach (var row in batch.Rows.Rows)
        {
            BuildMessages(row, batch, entry, messages);
        }
        // This happens when every row failed to resolve a topic. Those failures have already been
        // logged, and the publisher is not called.
        if (messages.Count == 0)
        {
            return;
        }

        await _publisher.PublishAsync(cfg.Connection, messages, ct).ConfigureAwait(false);
    }

    public async Task OnTypeDescriptionAsync(EgressDescriptionBatch batch, CancellationToken ct)
    {
        var cfg = _config;
        if (!cfg.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out var entry))
        {
            _log.LogWarning(
                "Received a type description for subscription '{Key}' with no matching MQTT mapping; dropping it.",
                batch.Subscription.Key);
            return;
        }

        if (_describedSubs.TryAdd(batch.Subscription.Key, 0) && _log.IsEnabled(LogLevel.Information))
        {
            _log.LogInformation(
                "Type description subscription [{TypeUri}] has {Count} column(s)",
                batch.Raw.TypeUri,
                batch.Leaves.Count);
        }

        // A type description has no instance, so the topic is resolved without one.
        if (!TryResolveTopic(entry, null, batch.Subscription, batch.Metadata, out var topic))
        {
            return;
        }

        var messages = new List<MqttMessage>(2);
        AddTombstoneIfMoved(messages, entry, batch.Subscription, null, topic);
        messages.Add(new MqttMessage(
            topic,
            EgressDescriptionJsonPayload.ToJson(batch),
            entry.Qos,
            entry.Retain));
        await _publisher.PublishAsync(cfg.Connection, messages, ct).ConfigureAwait(false);
    }

    public Task OnSubscriptionResetAsync(EgressSubscription subscription, CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    private void BuildMessages(
        EgressRow row,
        EgressBatch batch,
        MappedSubscription entry,
        List<MqttMessage> messages)
    {
        // Per row the instance comes from the value block when one was supplied; otherwise the
        // subscription-level instance from the request.
        var instanceUri = row.InstanceUri ?? batch.Subscription.InstanceUri;
        // When a row's topic cannot be resolved, only that row is skipped and the rest of the
        // batch is still published.
        if (!TryResolveTopic(entry, instanceUri, batch.Subscription, batch.Metadata, out var topic))
        {
            return;
        }
        AddTombstoneIfMoved(messages, entry, batch.Subscription, instanceUri, topic);
        var payload =
            EgressJsonPayload.ToJson(row, batch, instanceUri);
        messages.Add(new MqttMessage(topic, payload, entry.Qos, entry.Retain));
    }

    private readonly EgressDestinationLog _destinationLog = new();

    private readonly ConcurrentDictionary<(string SubscriptionKey, string InstanceUri), string> _lastTopics = new();

    /// <summary>
    /// Retained-only tombstone: when the topic of a subscription instance moves,
    /// the old retained value cannot be overwritten — it lives at a different
    /// topic. Publish an empty retained message to the previous topic so
    /// subscribers stop seeing the stale value.
    /// </summary>
    private void AddTombstoneIfMoved(
        List<MqttMessage> messages,
        MappedSubscription entry,
        EgressSubscription subscription,
        string? instanceUri,
        string topic)
    {
        // Non-retained messages leave nothing behind on the broker, so there is nothing to clear
        // and the topic is not recorded.
        if (!entry.Retain)
        {
            return;
        }
        // Type descriptions have no instance, so they are stored under the empty string. This
        // means they share a slot with any row whose instance resolves to the empty string.
        var key = (subscription.Key, instanceUri ?? string.Empty);
        // Reading the previous topic and then overwriting it are two separate steps, so rowsets
        // for one key handled at the same time can both see the same previous topic. The new topic
        // is recorded before the equality check, so the first publish for a key only records it
        // and never produces a tombstone.
        string? previous = _lastTopics.TryGetValue(key, out var old) ? old : null;
        _lastTopics[key] = topic;
        if (previous == null || string.Equals(previous, topic, StringComparison.Ordinal))
        {
            return;
        }
        // An empty payload with retain set is how MQTT clears a retained message. It is added
        // before the new value, so within one publish the old topic is cleared ahead of the new
        // write.
        messages.Add(new MqttMessage(previous, Array.Empty<byte>(), entry.Qos, Retain: true));
        _log.LogInformation(
            "MQTT subscription '{Key}' instance '{Instance}' moved from topic '{OldTopic}' to '{NewTopic}'; cleared the retained message on the old topic.",
            subscription.Key, instanceUri ?? "(type description)", previous, topic);
    }

    /// <summary>
    /// Topic templates are resolved with the MQTT topic-level segment rules.
    /// </summary>
    private static readonly EgressSegmentRules TopicRules = EgressSegmentRules.MqttTopicLevel;

    /// <summary>
    /// Resolves a destination template to a topic, reporting sanitised segments and
    /// warning when a destination cannot resolve to a topic.
    /// </summary>
    private bool TryResolveTopic(
        MappedSubscription entry,
        string? instanceUri,
        EgressSubscription subscription,
        IEgressMetadata? metadata,
        out string topic)
    {
        if (EgressDestinationTemplate.TryResolve(entry.Topic, instanceUri, subscription, metadata, TopicRules,
                out topic, out var unresolved, out var sanitised))
        {
            if (sanitised is not null)
            {
                _destinationLog.Sanitised(_log, subscription, entry.Topic, sanitised);
            }
            return true;
        }

        // When TryResolve returns false, unresolved is expected to be set, which is why it is
        // null-forgiven.
        _destinationLog.Warn(_log, subscription, instanceUri, entry.Topic, unresolved!);
        return false;
    }

    /// <summary>Immutable per-push mapping snapshot; swapped atomically on reconfigure.</summary>
    private sealed class Config
    {
        public required MqttConnectionSettings Connection { get; init; }
        public required IReadOnlyDictionary<string, MappedSubscription> BySubscriptionKey { get; init; }

        public static Config From(MqttEgressOptions options)
        {
            var bySubscription = new Dictionary<string, MappedSubscription>(StringComparer.Ordinal);
            foreach (var (key, sub) in options.Subscriptions)
            {
                // Subscriptions that do not convert are left out silently. Their rowsets are then
                // dropped later with a warning.
                if (!MqttEgressSubscriptionConverter.TryToEgressSubscription(key, sub, out var streamingSubscription))
                {
                    continue;
                }
                // Entries are keyed by the converted key rather than the options key. If two
                // options end up with the same converted key, the last one wins.
                bySubscription[streamingSubscription.Key] = new MappedSubscription(
                    sub.Topic ?? string.Empty,
                    sub.Qos,
                    sub.Retain);
            }

            return new Config
            {
                Connection = new MqttConnectionSettings(
                    options.Host,
                    options.Port,
                    options.ClientId,
                    options.Username,
                    options.Password,
                    options.UseTls,
                    options.CleanSession,
                    options.KeepAlive),
                BySubscriptionKey = bySubscription,
            };
        }
    }

    private sealed record MappedSubscription(
        string Topic,
        MqttQos Qos,
        bool Retain);
}

/// <summary>An MQTT message ready for the publisher.</summary>
internal readonly record struct MqttMessage(
    string Topic,
    byte[] Payload,
    MqttQos Qos,
    bool Retain);

/// <summary>The broker connection half of <see cref="MqttEgressOptions"/>.</summary>
internal sealed record MqttConnectionSettings(
    string Host,
    int Port,
    string ClientId,
    string Username,
    string Password,
    bool UseTls,
    bool CleanSession,
    TimeSpan KeepAlive)
{
    // Never let the password leak into a record's ToString, or into logs.
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // PrintMembers is the hook the compiler-generated ToString calls. Overriding it replaces
        // the default output, which would otherwise include Password.
        builder.Append($"Host = {Host}, Port = {Port}, ClientId = {ClientId}, Username = {Username}, ");
        builder.Append($"Password = [redacted], UseTls = {UseTls}, CleanSession = {CleanSession}, KeepAlive = {KeepAlive}");
        return true;
    }
}
