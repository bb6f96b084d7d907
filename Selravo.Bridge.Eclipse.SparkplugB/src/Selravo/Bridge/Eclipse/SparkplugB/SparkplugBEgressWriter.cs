namespace Selravo.Bridge.Eclipse.SparkplugB;

using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;

/// <summary>
/// Bridges egress rowsets to the Sparkplug publisher. Mirrors <c>MqttEgressWriter</c>, with the
/// destination logic inverted: Sparkplug's structure is fixed, so the operator chooses the
/// <i>Device ID</i> and the channel contributes the token values that resolve it. The
/// configuration snapshot is replaced atomically, so the publisher never sees a client
/// half-reconfigured between transports.
/// </summary>
internal sealed class SparkplugBEgressWriter : IEgressTarget
{
    /// <summary>
    /// The metric that carries a type's description alongside its data. It rides on the same
    /// Device as the instance's other metrics rather than on a device of its own.
    /// </summary>
    internal const string TypeDescriptionMetricName = "TypeDescription";

    private readonly ISparkplugPublisher _publisher;
    private readonly ILogger _log;
    private volatile Config _config;
    private readonly ConcurrentDictionary<string, byte> _describedSubs = new(StringComparer.Ordinal);
    private readonly EgressDestinationLog _destinationLog = new();

    /// <param name="log">The channel's logger.</param>
    public SparkplugBEgressWriter(
        SparkplugBEgressOptions options, ISparkplugPublisher publisher, ILogger log)
    {
        _publisher = publisher;
        _log = log;
        _config = Config.From(options);
    }

    public SparkplugConnectionSettings Connection => _config.Connection;

    /// <summary>
    /// Replaces the configuration snapshot and forgets which subscriptions were already described
    /// and which destination problems were already logged. Called when the channel is configured.
    /// </summary>
    public void UpdateConfig(SparkplugBEgressOptions options)
    {
        _config = Config.From(options);
        _describedSubs.Clear();
        _destinationLog.Clear();
    }

    /// <inheritdoc />
    public async Task OnRowSetAsync(EgressBatch batch, CancellationToken ct)
    {
        // The snapshot is read once into a local so a concurrent UpdateConfig cannot switch
        // connection or mapping part-way through one rowset.
        Config config = _config;

        // Resolve the mapping once per rowset (an O(1) dictionary lookup), never per row
        // (design-notes/egress-architecture.md §4.2 rule 5). A rowset for an unmapped subscription
        // is dropped loudly.
        if (!config.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out MappedSubscription? entry))
        {
            _log.LogWarning(
                "Received a rowset for subscription '{Key}' with no matching Sparkplug mapping; dropping {Rows} row(s).",
                batch.Subscription.Key, batch.Rows.RowCount);
            return;
        }

        // An empty rowset is a no-op in every transport — it carries nothing to describe and
        // nothing to publish. Return before the describe block so an empty rowset cannot be
        // described as if it held columns.
        if (batch.Rows.RowCount == 0)
        {
            return;
        }

        // TryAdd is the once-only gate: only the first caller for a key gets true, even under
        // concurrent rowsets, and the key stays marked even when Information logging is off.
        if (_describedSubs.TryAdd(batch.Subscription.Key, 0) && _log.IsEnabled(LogLevel.Information))
        {
            /* Lazy single-shot diagnostic — gated by IsEnabled so the per-column
               .Select LINQ chain does not run when Information logging is disabled
               (the common steady-state case). */
            string columns = string.Join(", ", batch.Rows.Columns.Select(c => $"{c.PropertyUri} ({c.Type})"));
            _log.LogInformation(
                "Egress subscription [{Mode} {Property}] first rowset has {Count} column(s): {Columns}",
                batch.Subscription.Mode, batch.Subscription.PropertyUri ?? batch.Subscription.TypeUri,
                batch.Rows.Columns.Count, columns);
        }

        // Rows whose Device ID fails to resolve are skipped inside MapRows, so this list can be
        // empty even for a non-empty rowset.
        List<SparkplugDeviceRow> rows = MapRows(batch, entry);
        if (rows.Count == 0)
        {
            return;
        }

        await _publisher.PublishRowsAsync(config.Connection, rows, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task OnTypeDescriptionAsync(EgressDescriptionBatch batch, CancellationToken ct)
    {
        Config config = _config;

        if (!config.BySubscriptionKey.TryGetValue(batch.Subscription.Key, out MappedSubscription? entry))
        {
            _log.LogWarning(
                "Received a type description for subscription '{Key}' with no matching Sparkplug mapping; dropping it.",
                batch.Subscription.Key);
            return;
        }

        // Shares the described set with data rowsets, so whichever of a description or first
        // rowset arrives first is the only one logged for that subscription.
        if (_describedSubs.TryAdd(batch.Subscription.Key, 0) && _log.IsEnabled(LogLevel.Information))
        {
            _log.LogInformation(
                "Type description subscription [{TypeUri}] has {Count} column(s)",
                batch.Raw.TypeUri, batch.Leaves.Count);
        }

        // The description rides inside the instance's own Device, as a string metric, so it goes
        // out through the same publisher and client as the data.
        if (!TryResolveDeviceId(entry, null, batch.Subscription, batch.Metadata, out string deviceId))
        {
            return;
        }

        string json = System.Text.Encoding.UTF8.GetString(EgressDescriptionJsonPayload.ToJson(batch));
        SparkplugDeviceRow row = new(deviceId, batch.EmitTime, new[]
        {
            new SparkplugMetricSample(
                TypeDescriptionMetricName, EgressColumnType.String, IsPresent: true, IsNull: false, json),
        });

        await _publisher.PublishRowsAsync(config.Connection, new[] { row }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task OnSubscriptionResetAsync(EgressSubscription subscription, CancellationToken ct)
    {
        // The reset is delegated wholesale; the subscription argument is not used to narrow which
        // devices are reset.
        return _publisher.ResetDevicesAsync(ct);
    }

    private static readonly EgressSegmentRules DeviceIdRules = EgressSegmentRules.MqttTopicLevel;

    /// <summary>
    /// Resolves the concrete Device id for one emitted instance. A failure is logged and the row is
    /// skipped by the caller — a half-resolved Device id must never reach the wire.
    ///
    /// Each instance resolves the template against its own uri: one subscription can emit rowsets
    /// for many instances, so resolving once against the subscription's own instance would
    /// collapse them all onto one Device.
    /// </summary>
    private bool TryResolveDeviceId(
        MappedSubscription entry, string? instanceUri,
        EgressSubscription subscription, IEgressMetadata? metadata, out string deviceId)
    {
        if (EgressDestinationTemplate.TryResolve(
                entry.DeviceId, instanceUri, subscription, metadata, DeviceIdRules,
                out deviceId, out string? failureRule, out IReadOnlyList<EgressSanitisedSegment>? sanitised))
        {
            if (sanitised is not null)
            {
                // A segment the rules had to sanitise is reported, not refused: the rowset still
                // goes out under the sanitised id.
                _destinationLog.Sanitised(_log, subscription, entry.DeviceId, sanitised);
            }
            return true;
        }

        _destinationLog.Warn(_log, subscription, instanceUri, entry.DeviceId, failureRule);
        return false;
    }

    /// <summary>
    /// Maps resource rows to Sparkplug device rows. Every row is stamped with its group's anchor,
    /// or with the emit time when it has none; identity is preserved by instance -> Device and
    /// column identifier -> metric name.
    /// </summary>
    private List<SparkplugDeviceRow> MapRows(EgressBatch batch, MappedSubscription entry)
    {
        List<SparkplugDeviceRow> rows = new(batch.Rows.RowCount);
        foreach (EgressRow row in batch.Rows.Rows)
        {
            // A row's own instance wins; the subscription's instance is the fallback for
            // single-instance rowsets whose rows carry none.
            string? instanceUri = row.InstanceUri ?? batch.Subscription.InstanceUri;
            if (!TryResolveDeviceId(entry, instanceUri, batch.Subscription, batch.Metadata, out string deviceId))
            {
                continue;
            }

            // The group's anchor — one DDATA carries one timestamp. A row without an anchor takes
            // the rowset's own emit time.
            DateTime deviceRowTime = row.Anchor ?? batch.EmitTime;

            List<SparkplugMetricSample> metrics = new(row.Cells.Count);
            foreach (EgressCell cell in row.Cells)
            {
                // Metric names are projected per cell, so two columns whose URIs share the same
                // last segment map to the same metric name.
                metrics.Add(new SparkplugMetricSample(
                    SparkplugMetricMapping.MetricName(cell.PropertyUri),
                    cell.Type, cell.IsPresent, cell.IsNull, cell.Value));
            }

            rows.Add(new SparkplugDeviceRow(deviceId, deviceRowTime, metrics));
        }
        return rows;
    }

    /// <summary>
    /// The frozen form of an egress channel's configuration, swapped atomically by
    /// <see cref="UpdateConfig"/>.
    /// </summary>
    private sealed class Config
    {
        public required SparkplugConnectionSettings Connection { get; init; }

        public required IReadOnlyDictionary<string, MappedSubscription> BySubscriptionKey { get; init; }

        public static Config From(SparkplugBEgressOptions options)
        {
            Dictionary<string, MappedSubscription> bySubscriptionKey = new(StringComparer.Ordinal);
            foreach ((string registryKey, SparkplugBEgressSubscriptionOptions subscriptionOptions) in options.Subscriptions)
            {
                if (!SparkplugBEgressSubscriptionConverter.TryToEgressSubscription(
                        registryKey, subscriptionOptions, out EgressSubscription? subscription))
                {
                    // A subscription that fails conversion is left out of the map, so its rowsets
                    // later hit the unmapped-subscription warning instead of failing here.
                    continue;
                }

                string deviceId = SparkplugBEgressSubscriptionConverter.EffectiveDeviceId(
                    subscriptionOptions.DeviceId, subscription.Mode);
                // Keyed by the converted subscription's key, not the registry key, because that is
                // the key batches arrive with; a later duplicate key overwrites an earlier one.
                bySubscriptionKey[subscription.Key] = new MappedSubscription(deviceId);
            }

            return new Config
            {
                Connection = new SparkplugConnectionSettings(
                    options.Host, options.Port, options.ClientId, options.Username,
                    options.Password, options.UseTls, options.KeepAlive, options.Qos),
                BySubscriptionKey = bySubscriptionKey,
            };
        }
    }

    /// <summary>The destination rule one subscription's columns map under.</summary>
    internal sealed record MappedSubscription(string DeviceId);
}
