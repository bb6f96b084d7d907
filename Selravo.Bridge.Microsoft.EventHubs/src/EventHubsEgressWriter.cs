using System.Collections.Concurrent;
using System.Text;
using global::Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Microsoft.EventHubs;

/// <summary>
/// An <see cref="IEgressTarget"/> that publishes each row of a rowset as one Event Hubs message,
/// and each type description as a message of its own. The Event Hub name and partition key are
/// resolved per message from the subscription's configured templates.
/// </summary>
internal sealed class EventHubsEgressWriter : IEgressTarget
    {
    private readonly IEventHubsProducer _producer;
    private readonly ILogger _log;

    // Held as one immutable snapshot so OnRowSetAsync can read connection settings and default
    // target together.
    private volatile Config _config;

    /// <summary>
    /// The byte value is never read; the dictionary serves only as a concurrent set of subscription
    /// keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _describedSubs  // Log a column preview once per subscription rather than on every rowset.
            = new(StringComparer.Ordinal);

    /// <summary>
    /// Logs destination-resolution failures and sanitised name segments; cleared whenever the
    /// configuration is swapped.
    /// </summary>
    private readonly EgressDestinationLog _destinationLog = new();

    /// <summary>
    /// Creates the writer layered on the supplied (testable) producer abstraction.
    /// </summary>
    public EventHubsEgressWriter(EventHubsEgressOptions options, IEventHubsProducer producer, ILogger log)
        {
        _producer = producer;
        _log      = log;
        _config   = Config.From(options);
        }

    /// <summary>
    /// Restricts a resolved Event Hub name to a valid name of at most 256 characters.
    /// </summary>
    private static readonly EgressSegmentRules EventHubRules = EgressSegmentRules.RestrictedName(256);

    /// <summary>
    /// Swaps the resolved configuration over without a restart. Clears described-subscription
    /// tracking so a remapping is described again, and resets the destination log for the new
    /// configuration.
    /// </summary>
    public void UpdateConfig(EventHubsEgressOptions options)
        {
        // The whole snapshot is replaced in one volatile write, so a reader sees either the old or
        // the new configuration in full, never a mix.
        _config = Config.From(options);
        // After clearing, the next rowset or description for each subscription logs its preview
        // again.
        _describedSubs.Clear();
        _destinationLog.Clear();
        }

    /// <inheritdoc />
    public async Task OnRowSetAsync(EgressBatch batch, CancellationToken ct)
        {
        Config config = _config; // Snapshot once so connection settings and default target are read together even across a swap.

        // A rowset for a subscription with no mapping is logged and ignored rather than failing
        // the whole batch.
        if (!config.BySubscriptionKey.TryGetValue (batch.Subscription.Key, out MappedSubscription? entry))
            {
            _log.LogWarning ("Received a rowset for subscription '{Key}' with no matching Event Hubs mapping; dropping {Rows} row(s).",
                             batch.Subscription.Key,
                             batch.Rows.RowCount);

            return;
            }

        // This check comes after the mapping lookup, so an unmapped subscription is warned about
        // even with zero rows. A mapped empty rowset returns here before it can mark the
        // subscription as described.
        if (batch.Rows.RowCount == 0)
            return;

        // TryAdd runs before the level check, so a subscription is marked as described even while
        // Information logging is off. Enabling Information later does not bring its preview back
        // until the configuration is next swapped.
        if (_describedSubs.TryAdd (batch.Subscription.Key, (byte)0) && _log.IsEnabled (LogLevel.Information))
            {
            var preview = string.Join (", ",
                                       batch.Rows.Columns.Select (c => $"{c.PropertyUri} ({c.Type})"));

            _log.LogInformation ("Egress subscription [{Mode} {Property}] first rowset has {Count} column(s): {Columns}",
                                 batch.Subscription.Mode,
                                 batch.Subscription.PropertyUri ?? batch.Subscription.TypeUri,
                                 batch.Rows.Columns.Count,
                                 preview);
            }

        // One message per row, dropping a row whose destination step abstains (it has already
        // logged why). A batch whose rows all abstained publishes nothing at all.
        var messages = new List<EventHubsMessage> (batch.Rows.RowCount);

        // Rows are built in rowset order, so the message list keeps the row order of the batch.
        foreach (EgressRow row in batch.Rows.Rows)
            {
            EventHubsMessage? message = BuildMessage (row, batch, entry, config);

            // An abstaining row is skipped without stopping the loop, so the other rows of the
            // same rowset are still sent.
            if (message.HasValue)
                messages.Add (message.Value);
            }

        if (messages.Count == 0)
            return;

        // Every message built from one rowset goes in a single SendAsync call, even when rows
        // resolved to different hubs or partition keys.
        await _producer.SendAsync (config.Connection, messages, ct)
                       .ConfigureAwait (false);
        }

    /// <inheritdoc />
    public async Task OnTypeDescriptionAsync(EgressDescriptionBatch batch, CancellationToken ct)
        {
        Config config = _config; // Snapshot once so connection settings and default target are read together even across a swap.

        if (!config.BySubscriptionKey.TryGetValue (batch.Subscription.Key, out MappedSubscription? entry))
            {
            _log.LogWarning ("Received a type description for subscription '{Key}' with no matching Event Hubs mapping; dropping it.",
                             batch.Subscription.Key);

            return;
            }

        // Logged here as well, so a subscription whose descriptions are its only output still
        // leaves startup evidence.
        if (_describedSubs.TryAdd (batch.Subscription.Key, (byte)0) && _log.IsEnabled (LogLevel.Information))
            {
            _log.LogInformation ("Type description subscription [{TypeUri}] has {Count} column(s)",
                                 batch.Raw.TypeUri,
                                 batch.Leaves.Count);
            }

        // The description is published as its JSON document, resolved with no instance.
        EventHubsMessage? message = BuildMessage (null,
                                                  batch.Subscription,
                                                  batch.Metadata,
                                                  EgressDescriptionJsonPayload.ToJson (batch),
                                                  entry,
                                                  config);

        // Null means the hub name failed to resolve, and that failure has already been logged by
        // the destination log.
        if (message is not { } description)
            return;

        // A description is sent on its own, never batched with data rowsets or with another
        // description.
        await _producer.SendAsync (config.Connection, new[] { description }, ct)
                       .ConfigureAwait (false);
        }

    /// <inheritdoc />
    public Task OnSubscriptionResetAsync(EgressSubscription subscription, CancellationToken ct)
            => Task.CompletedTask; // Per-message transport requires no cleanup on reset.

    /// <summary>
    /// Builds the message for one data row, resolving the destination templates against the row's
    /// own instance URI, or the subscription's when the row has none. Returns null when the Event
    /// Hub name does not resolve, in which case the reason has already been logged.
    /// </summary>
    private EventHubsMessage? BuildMessage(EgressRow row, EgressBatch batch, MappedSubscription entry, Config config)
        {
        // The row's own instance wins. For example, a row with instance "a" under a subscription
        // with instance "b" resolves templates and payload against "a". A row with no instance
        // falls back to "b", and the URI may still be null if neither has one.
        string? instanceUri = row.InstanceUri ?? batch.Subscription.InstanceUri;

        return BuildMessage (instanceUri,
                             batch.Subscription,
                             batch.Metadata,
                             EgressJsonPayload.ToJson (row, batch, instanceUri),
                             entry,
                             config);
        }

    /// <summary>
    /// Resolves an entry's Event Hub name and partition key templates against an explicit
    /// instance, subscription and metadata, and builds the message with the supplied payload. This
    /// is the shared core of both the data-row and the type-description paths.
    /// </summary>
    private EventHubsMessage? BuildMessage(string?                 instanceUri,
                                           EgressSubscription      subscription,
                                           IEgressMetadata         metadata,
                                           byte[]                  payload,
                                           MappedSubscription      entry,
                                           Config                  config)
        {
        // The configured default hub applies when the entry names none; a named hub that does not
        // resolve drops the message.
        string? eventHubName = config.DefaultEventHubName, partitionKey;
        string  eventHubNameShortfall, partitionKeyShortfall;
        IReadOnlyList<EgressSanitisedSegment>? sanitised;

        // A whitespace-only entry name counts as naming no hub, so the default hub applies.
        if (!string.IsNullOrWhiteSpace (entry.EventHubName))
            {
            // When this resolves, it overwrites the default hub. The default only survives when
            // the entry names no hub.
            if (!EgressDestinationTemplate.TryResolve (entry.EventHubName, instanceUri, subscription, metadata, EventHubRules, out eventHubName, out eventHubNameShortfall, out sanitised))
                {
                _destinationLog.Warn (_log, subscription, instanceUri, entry.EventHubName, eventHubNameShortfall);

                return null;
                }

            // A non-null list means segments were altered to satisfy EventHubRules. The message is
            // still published under the altered name, and the change is only logged.
            if (sanitised is not null)
                _destinationLog.Sanitised (_log, subscription, entry.EventHubName, sanitised);
            }

        // An unresolved partition key simply leaves the message unkeyed.
        partitionKey = null;

        // The partition key is resolved without segment rules, unlike the hub name. When it fails
        // to resolve, the reason is logged only at debug level and the message is still sent.
        if (!string.IsNullOrWhiteSpace (entry.PartitionKey) && !EgressDestinationTemplate.TryResolve (entry.PartitionKey, instanceUri, subscription, metadata, out partitionKey, out partitionKeyShortfall))
            {
            partitionKey = null;
            _destinationLog.DebugKey (_log, subscription, instanceUri, entry.PartitionKey, partitionKeyShortfall, "partition key", "event");
            }

        // An empty resolved partition key becomes null, so it is sent unkeyed just like an
        // unresolved one. A null hub name becomes an empty string, so the message always carries a
        // non-null name.
        return new EventHubsMessage ( EventHubName:  eventHubName ?? string.Empty,
                                      PartitionKey:  string.IsNullOrEmpty(partitionKey) ? null : partitionKey,
                                      Payload:       payload
                                    );
        }

    /// <summary>
    /// This is immutable after construction, so a captured instance can be read without locks while
    /// a swap happens.
    /// </summary>
    private sealed class Config
        {
        public required EventHubsConnectionSettings                Connection          { get; init; }
        public required string                                     DefaultEventHubName { get; init; }
        public required IReadOnlyDictionary<string, MappedSubscription> BySubscriptionKey  { get; init; }

        /// <summary>
        /// Builds the snapshot, keying each mapped subscription by its egress subscription key.
        /// </summary>
        public static Config From(EventHubsEgressOptions options)
            {
            // Ordinal comparison, so keys that differ only in case are separate subscriptions.
            var map = new Dictionary<string, MappedSubscription> (StringComparer.Ordinal);

            // A subscription that does not convert to an egress subscription is simply not routed
            // to, the same as one that was never configured.
            foreach ((string group, EventHubsEgressSubscriptionOptions sub) in options.Subscriptions)
                {
                if (EventHubsEgressSubscriptionConverter.TryToEgressSubscription (group, sub, out EgressSubscription subscription))
                    map[subscription.Key] = new MappedSubscription (sub.EventHubName, sub.PartitionKey);
                }

            return new Config
                   {
            Connection          = EventHubsConnectionSettings.FromOptions (options),
            DefaultEventHubName = options.DefaultEventHubName ?? string.Empty,
            BySubscriptionKey   = map
                   };
            }
        }

    /// <summary>
    /// This keeps only the two raw templates, which are resolved again for every message rather
    /// than once per subscription.
    /// </summary>
    private sealed record MappedSubscription(string? EventHubName, string? PartitionKey);
    }

/// <summary>
/// A single message to publish, carrying its resolved Event Hub name, optional partition key and
/// payload.
/// </summary>
internal readonly record struct EventHubsMessage(string EventHubName, string? PartitionKey, byte[] Payload);

/// <summary>Connection settings normalised for the producer abstraction.</summary>
internal sealed record EventHubsConnectionSettings(
        EventHubsAuthMode AuthMode,
        string? ConnectionString,
        string? FullyQualifiedNamespace,
        string? TenantId,
        string? ClientId,
        string? ClientSecret,
        string? ClientCertificatePath,
        string? ClientCertificatePassword,
        string? ManagedIdentityClientId,
        TimeSpan SendTimeout,
        bool UseWebSockets
)
    {
    /// <summary>
    /// Values are copied straight from the options without validation, so a missing connection
    /// string or namespace passes through as null.
    /// </summary>
    public static EventHubsConnectionSettings FromOptions(EventHubsEgressOptions options) => new (
            options.AuthMode,
            options.ConnectionString,
            options.FullyQualifiedNamespace,
            options.TenantId,
            options.ClientId,
            options.ClientSecret,
            options.ClientCertificatePath,
            options.ClientCertificatePassword,
            options.ManagedIdentityClientId,
            options.SendTimeout,
            options.UseWebSockets
        );

    /// <summary>
    /// Masks the secret members so an accidental log of this type cannot leak credentials.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
        {
        // Secret members are printed as [redacted] whether or not they hold a value, so the output
        // never reveals whether a secret is set.
        builder.Append ($"AuthMode = {AuthMode}, ConnectionString = [redacted], FullyQualifiedNamespace = {FullyQualifiedNamespace}, TenantId = {TenantId}, ");
        builder.Append ($"ClientId = {ClientId}, ClientSecret = [redacted], ClientCertificatePath = {ClientCertificatePath}, ClientCertificatePassword = [redacted], ");
        builder.Append ($"ManagedIdentityClientId = {ManagedIdentityClientId}, SendTimeout = {SendTimeout}, UseWebSockets = {UseWebSockets}");
        return true;
        }

    /// <inheritdoc />
    public override string ToString()
        {
        var builder = new StringBuilder();

        builder.Append("EventHubsConnectionSettings");
        builder.Append(" { ");

        // PrintMembers always returns true, so the output has the shape
        // "EventHubsConnectionSettings { AuthMode = ..., UseWebSockets = ... }" with a space
        // before the closing brace.
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');

        return builder.ToString();
        }
    }
