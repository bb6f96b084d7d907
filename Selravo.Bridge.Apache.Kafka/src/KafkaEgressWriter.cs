using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// Egress target that writes decoded rowsets to an Apache Kafka cluster. One instance
/// covers all cluster subscriptions: each rowset maps to one <c>(topic, key)</c> destination
/// and the producer batches per cluster.
/// </summary>
/// <remarks>
/// <para>
/// Each decoded row becomes one record. The topic and key templates are resolved per row
/// against that row's instance, and the payload is the row's JSON serialisation.
/// </para>
/// </remarks>
internal sealed class KafkaEgressWriter : IEgressTarget
{
    private readonly IKafkaProducer _producer;
    private readonly ILogger _log;
    /// <summary>
    /// This field is volatile and replaced whole, so each call reads one consistent snapshot
    /// without taking a lock.
    /// </summary>
    private volatile Config _config;

    // One log line per subscription that delivers data, so an operator can tell whether a topic
    // has no producer at all versus one that is producing nothing the filter matches.
    private readonly ConcurrentDictionary<string, byte> _describedSubs = new(StringComparer.Ordinal);

    // Warnings a live subscription would emit once per row, deduplicated on (subscription, cause).
    private readonly EgressDestinationLog _destinationLog = new();

    /// <summary>
    /// Construct the writer with an initial options snapshot and a per-instance producer.
    /// </summary>
    public KafkaEgressWriter(KafkaEgressOptions options, IKafkaProducer producer, ILogger log)
    {
        _producer = producer;
        _log      = log;
        _config   = Config.From(options);
    }

    /// <summary>
    /// Atomically replace the routing snapshot in response to a configuration change.
    /// </summary>
    public void UpdateConfig(KafkaEgressOptions options)
    {
        // The snapshot is published before the caches are cleared. A rowset arriving in between
        // may log under the new mapping before the dedupe resets, which only costs a repeated log
        // line.
        _config = Config.From(options);

        // Cheap: the next rowset repopulates it. Guards against new subscriptions.
        _describedSubs.Clear();
        _destinationLog.Clear();
    }

    /// <summary>
    /// Look up the routing for a delivered rowset and hand the resulting Kafka messages
    /// to the per-instance producer.
    /// </summary>
    public async Task OnRowSetAsync(EgressBatch batch, CancellationToken ct)
    {
        // Read once. Lookup, mapping and connection all come from the same snapshot even if
        // UpdateConfig runs during the await.
        Config snapshot = _config;
        if (!snapshot.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out MappedSubscription? entry))
        {
            // Defensive - the coordinator dispatches by key, so this should be unreachable.
            _log.LogWarning(
                "Received a rowset for subscription '{Key}' with no matching Kafka mapping; dropping {Rows} row(s).",
                batch.Subscription.Key, batch.Rows.RowCount);
            return;
        }

        if (batch.Rows.RowCount == 0)
        {
            // The decoder can emit an empty rowset on an otherwise-accepted message. Producing a
            // record with no payload confuses consumers and leaves an empty topic for nothing.
            return;
        }

        // Once per subscription, what was actually delivered. Debug is off by default, so this is
        // the only place a misconfigured subscription - a property filter matching nothing, a Mode
        // that produced an all-Null rowset - is visible during normal operation.
        if (_describedSubs.TryAdd(batch.Subscription.Key, 0) && _log.IsEnabled(LogLevel.Information))
        {
            string columns = string.Join(", ", batch.Rows.Columns.Select(c => $"{c.PropertyUri} ({c.Type})"));
            _log.LogInformation(
                "Egress subscription [{Mode} {Property}] first rowset has {Count} column(s): {Columns}",
                batch.Subscription.Mode, batch.Subscription.PropertyUri ?? batch.Subscription.TypeUri,
                batch.Rows.Columns.Count, columns);
        }

        // Sized to the row count. Rows whose topic fails to resolve are skipped, so the list can
        // come out shorter.
        var messages = new List<KafkaMessage>(batch.Rows.RowCount);
        foreach (EgressRow row in batch.Rows.Rows)
        {
            if (BuildMessage(row, batch, entry) is { } message)
            {
                messages.Add(message);
            }
        }

        // Every row may be dropped by topic resolution. In that case no produce call is made at
        // all.
        if (messages.Count == 0)
        {
            return;
        }

        await _producer.ProduceAsync(snapshot.Connection, messages, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Routes a parsed <c>_DESCRIPTION</c> rowset on the same per-subscription topic and
    /// key as the values it describes. The description is one schema row, so a Kafka
    /// record holds one description message.
    /// </summary>
    public async Task OnTypeDescriptionAsync(EgressDescriptionBatch batch, CancellationToken ct)
    {
        Config snapshot = _config;
        if (!snapshot.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out MappedSubscription? entry))
        {
            _log.LogWarning(
                "Received a type description for subscription '{Key}' with no matching Kafka mapping; dropping it.",
                batch.Subscription.Key);
            return;
        }

        // This shares the dedupe set with OnRowSetAsync, so whichever arrives first for a
        // subscription is the only one logged.
        if (_describedSubs.TryAdd(batch.Subscription.Key, 0) && _log.IsEnabled(LogLevel.Information))
        {
            _log.LogInformation(
                "Type description subscription [{TypeUri}] has {Count} column(s)",
                batch.Raw.TypeUri, batch.Leaves.Count);
        }

        // A null instance means any instance token in the topic cannot resolve, so only
        // instance-free topics deliver descriptions.
        if (BuildMessage(
                instanceUri: null,
                subscription: batch.Subscription,
                metadata: batch.Metadata,
                EgressDescriptionJsonPayload.ToJson(batch),
                entry) is not { } message)
        {
            return;
        }

        await _producer.ProduceAsync(snapshot.Connection, [message], ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Subscription reset is a no-op for Kafka.
    /// </summary>
    public Task OnSubscriptionResetAsync(EgressSubscription subscription, CancellationToken ct)
        => Task.CompletedTask;

    private KafkaMessage? BuildMessage(EgressRow row, EgressBatch batch, MappedSubscription entry)
    {
        // Takes the row's own instance first, falling back to the subscription's fixed instance.
        // Both can be null.
        string? instanceUri = row.InstanceUri ?? batch.Subscription.InstanceUri;
        return BuildMessage(instanceUri, batch.Subscription, batch.Metadata,
            EgressJsonPayload.ToJson(row, batch, instanceUri), entry);
    }

    private KafkaMessage? BuildMessage(string? instanceUri, EgressSubscription subscription,
        IEgressMetadata metadata, byte[] payload, MappedSubscription entry)
    {
        // Topic failures drop the record. A topic that had to be sanitised is still used, and the
        // sanitising is logged.
        if (!EgressDestinationTemplate.TryResolve(entry.Topic, instanceUri, subscription,
                metadata, TopicRules, out string topic, out string reason, out IReadOnlyList<EgressSanitisedSegment>? sanitised))
        {
            _destinationLog.Warn(_log, subscription, instanceUri, entry.Topic, reason);
            return null;
        }

        if (sanitised is not null)
        {
            _destinationLog.Sanitised(_log, subscription, entry.Topic, sanitised);
        }

        // A key template that fails to resolve (e.g. [property.nonexistent]) is not worth dropping the
        // whole row over; fall back to null key (round-robin partitioning) and let the log tell
        // operators what they should fix.
        string? key = null;
        string  bad;
        // Key resolution uses the default segment rules, not TopicRules, because a key is not held
        // to Kafka's topic-name limits.
        if (!string.IsNullOrWhiteSpace(entry.MessageKey) &&
            !EgressDestinationTemplate.TryResolve(entry.MessageKey, instanceUri, subscription,
                metadata, EgressSegmentRules.None, out key, out bad, out _))
        {
            key = null;
            _destinationLog.DebugKey(_log, subscription, instanceUri, entry.MessageKey, bad, "record key", "record");
        }

        // An empty resolved key is treated as no key, so the producer partitions it the same as an
        // unset key.
        string? actualKey = string.IsNullOrEmpty(key) ? null : key;
        return new KafkaMessage(topic, actualKey, payload);
    }

    /// <summary>
    /// Kafka's topic-name rules: the restricted character set and at most 249 characters.
    /// </summary>
    private static readonly EgressSegmentRules TopicRules =
        EgressSegmentRules.RestrictedName(maxLength: 249);

    // Built once per options snapshot and published by reference swap.
    private sealed class Config
    {
        public required KafkaConnectionSettings Connection { get; init; }
        public required IReadOnlyDictionary<string, MappedSubscription> BySubscriptionKey { get; init; }

        public static Config From(KafkaEgressOptions options)
        {
            var map = new Dictionary<string, MappedSubscription>(StringComparer.Ordinal);

            // Keyed by subscription key - the same value EgressSubscription.Key computes, so the
            // lookup in OnRowSetAsync stays valid however many subscriptions share a domain.
            foreach ((string name, KafkaEgressSubscriptionOptions sub) in options.Subscriptions)
            {
                // Entries with no Mode are skipped. If two names produce the same key, the later
                // one wins.
                if (KafkaEgressSubscriptionConverter.TryToEgressSubscription(name, sub, out EgressSubscription key))
                {
                    // Topic falls back to empty so the record stays non-null. The validator
                    // already reports an empty topic, and resolving it fails per row.
                    map[key.Key] = new MappedSubscription(sub.Topic ?? string.Empty, sub.MessageKey);
                }
            }

            return new Config { Connection = KafkaConnectionSettings.FromOptions(options), BySubscriptionKey = map };
        }
    }

    // The two template strings from the matched Kafka subscription, copied
    // out at config-snapshot time so OnRowSetAsync doesn't re-resolve them
    // per row.
    private sealed record MappedSubscription(
        string  Topic,
        string? MessageKey);
}
