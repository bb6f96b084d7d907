/*
 * Turns decoded egress batches into Snowpipe rows. Each batch's subscription key picks a channel
 * template from the current Config, the template is resolved per row against that row's instance,
 * and the resulting rows go to ISnowpipeClient in one append call per batch. A type description
 * becomes a single row. Config is replaced as a whole on reload and each handler reads it once
 * into a local, so one batch never mixes two configurations.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

/// <summary>
/// The Snowpipe Streaming egress target: each decoded row becomes one JSON row appended to the channel its
/// subscription's channel template resolves to; a type description is appended as its description JSON.
/// </summary>
internal sealed class SnowpipeEgressWriter : IEgressTarget
{
    private static readonly EgressSegmentRules ChannelRules = EgressSegmentRules.SnowpipeChannel;

    private readonly ISnowpipeClient _client;
    private readonly ILogger _log;
    private readonly EgressDestinationLog _destinationLog = new();
    /// <summary>
    /// Keys of subscriptions that have already delivered a batch, used as a concurrent set so the
    /// column summary is logged only for the first batch; the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _describedSubs = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile so a handler on another thread sees a reloaded Config without locking.
    /// </summary>
    private volatile Config _config;

    public SnowpipeEgressWriter(SnowpipeEgressOptions options, ISnowpipeClient client, ILogger log)
    {
        _client = client;
        _log = log;
        _config = Config.From(options);
    }

    /// <summary>Swaps in a reloaded configuration.</summary>
    public void UpdateConfig(SnowpipeEgressOptions options)
    {
        _config = Config.From(options);
        // Clearing both caches lets the first batch after a reload log its columns again and reset
        // the destination log's entries.
        _describedSubs.Clear();
        _destinationLog.Clear();
    }

    public async Task OnRowSetAsync(EgressBatch batch, CancellationToken ct)
    {
        var cfg = _config;
        // A key with no mapping belongs to no subscription in the current Config, for example one
        // whose Mode is null and was skipped by Config.From; its rows are dropped with a warning
        // instead of throwing.
        if (!cfg.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out var channel))
        {
            _log.LogWarning(
                "Received a rowset for subscription '{Key}' with no matching Snowpipe mapping; dropping {Rows} row(s).",
                batch.Subscription.Key, batch.Rows.RowCount);
            return;
        }
        // The mapping is checked before the empty check, so an unmapped empty batch still logs its
        // warning.
        if (batch.Rows.RowCount == 0)
        {
            return;
        }

        // TryAdd runs before the level check, so the key is recorded even when Information logging
        // is off, and the summary is then never logged for that subscription.
        if (_describedSubs.TryAdd(batch.Subscription.Key, 0) && _log.IsEnabled(LogLevel.Information))
        {
            _log.LogInformation(
                "Egress subscription [{Mode} {Property}] first rowset has {Count} column(s): {Columns}",
                batch.Subscription.Mode,
                batch.Subscription.PropertyUri ?? batch.Subscription.TypeUri,
                batch.Rows.Columns.Count,
                string.Join(", ", batch.Rows.Columns.Select(c => $"{c.PropertyUri} ({c.Type})")));
        }

        var rows = new List<SnowpipeRow>(batch.Rows.RowCount);
        foreach (var row in batch.Rows.Rows)
        {
            var instanceUri = row.InstanceUri ?? batch.Subscription.InstanceUri;
            // A row whose template cannot be resolved is left out and reported through the
            // destination log; the rest of the batch is still appended.
            if (TryResolveChannel(channel, instanceUri, batch.Subscription, batch.Metadata, out var channelName))
            {
                rows.Add(new SnowpipeRow(channelName, EgressJsonPayload.ToJson(row, batch, instanceUri)));
            }
        }
        await _client.AppendRowsAsync(cfg.Connection, rows, ct).ConfigureAwait(false);
    }

    public async Task OnTypeDescriptionAsync(EgressDescriptionBatch batch, CancellationToken ct)
    {
        var cfg = _config;
        if (!cfg.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out var channel))
        {
            _log.LogWarning(
                "Received a type description for subscription '{Key}' with no matching Snowpipe mapping; dropping it.",
                batch.Subscription.Key);
            return;
        }

        if (_describedSubs.TryAdd(batch.Subscription.Key, 0) && _log.IsEnabled(LogLevel.Information))
        {
            _log.LogInformation("Type description subscription [{TypeUri}] has {Count} column(s)",
                batch.Raw.TypeUri, batch.Leaves.Count);
        }

        // A description has no instance, so its template is resolved with a null instance URI, and
        // nothing is appended when resolution fails.
        if (!TryResolveChannel(channel, null, batch.Subscription, batch.Metadata, out var channelName))
        {
            return;
        }
        await _client.AppendRowsAsync(cfg.Connection,
            [new SnowpipeRow(channelName, EgressDescriptionJsonPayload.ToJson(batch))], ct).ConfigureAwait(false);
    }

    /// <summary>Nothing to reset: the channel's continuation token is the client's, and rows are append-only.</summary>
    public Task OnSubscriptionResetAsync(EgressSubscription subscription, CancellationToken ct) => Task.CompletedTask;

    private bool TryResolveChannel(string template, string? instanceUri, EgressSubscription subscription,
        IEgressMetadata? metadata, out string channelName)
    {
        if (EgressDestinationTemplate.TryResolve(template, instanceUri, subscription, metadata, ChannelRules,
                out channelName, out var unresolved, out var sanitised))
        {
            if (sanitised is not null)
            {
                _destinationLog.Sanitised(_log, subscription, template, sanitised);
            }
            return true;
        }

        _destinationLog.Warn(_log, subscription, instanceUri, template, unresolved!);
        return false;
    }

    private sealed class Config
    {
        public required SnowpipeConnectionSettings Connection { get; init; }

        /// <summary>Channel template per subscription key.</summary>
        public required IReadOnlyDictionary<string, string> BySubscriptionKey { get; init; }

        public static Config From(SnowpipeEgressOptions options)
        {
            var byKey = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, sub) in options.Subscriptions)
            {
                if (SnowpipeEgressSubscriptionConverter.TryToEgressSubscription(name, sub, out var subscription))
                {
                    // The key comes from the converted subscription, which is the same Key that
                    // batches carry. A later entry with an equal key overwrites an earlier one,
                    // and a null Channel is stored as empty.
                    byKey[subscription!.Key] = sub.Channel ?? string.Empty;
                }
            }
            return new Config { Connection = SnowpipeConnectionSettings.FromOptions(options), BySubscriptionKey = byKey };
        }
    }
}
