using Microsoft.Extensions.Logging;
using Selravo.Atlas.Client;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Backfill;

/// <summary>
/// Executes a bounded backfill of one instance subscription by the subscription's
/// actual mode over the atlas streaming read endpoints and submits the typed rows
/// row-set by row-set to the coordinator's egress dispatcher.
/// v1 supports instance, instance-property, type, and type-property subscriptions.
/// </summary>
public static class BackfillJob
{
    /// <summary>
    /// Runs the bounded backfill to completion, cancellation, or failure.
    /// When the subscription's EnumValues is names or labels each row-set is
    /// substituted against the metadata resolver before it is queued, exactly as
    /// the live path does. Types not yet cached at that moment log a warning
    /// naming each affected type once.
    /// </summary>
    public static async Task RunAsync(
        string jobId,
        string instanceId,
        EgressSubscription sub,
        long fromTicks,
        long toTicks,
        IAtlasClient client,
        EgressDispatcher dispatcher,
        BackfillJobRegistry jobs,
        CancellationToken ct,
        IEgressMetadata? metadata = null,
        ILogger? log = null)
    {
        // Resolve the streaming-read method for the subscription's actual mode.
        var source = sub.Mode switch
        {
            SubscriptionMode.Instance =>
                client.GetRangeInstanceAsync(sub.InstanceUri, fromTicks, toTicks, ct),
            SubscriptionMode.InstanceProperty =>
                client.GetRangeInstancePropertyAsync(sub.InstanceUri, sub.PropertyUri, fromTicks, toTicks, ct),
            SubscriptionMode.Type =>
                client.GetRangeTypeAsync(sub.TypeUri, fromTicks, toTicks, ct),
            SubscriptionMode.TypeProperty =>
                client.GetRangeTypePropertyAsync(sub.TypeUri, sub.PropertyUri, fromTicks, toTicks, ct),
            // A type description carries no history, so a bounded backfill has
            // nothing to replay for it: it is a live-subscription-only mode.
            SubscriptionMode.TypeDescription => throw new NotSupportedException(
                "A type description has no history to backfill."),
            _ => throw new NotSupportedException($"Backfill mode {sub.Mode} not supported in v1 increment 1"),
        };

        // Shared across every row-set of this run, so each uncached type is warned about at most
        // once per backfill, not once per row-set.
        var warned = new HashSet<string>(StringComparer.Ordinal);

        // Each streamed item is one row-set; cancellation of the token ends enumeration with an
        // OperationCanceledException that the registry records as Cancelled.
        await foreach (var row in source.WithCancellation(ct).ConfigureAwait(false))
        {
            var rows = EgressRowSetDecoder.Decode(row, sub);
            var batch = new EgressBatch(sub, rows, row);
            // Key needs no metadata, so substitution and its cold-cache warnings are skipped
            // entirely.
            if (sub.EnumValues != EgressEnumValues.Key)
                batch = SubstituteEnumValues(batch, metadata, warned, log);

            // Progress advances only after the enqueue returns, so RowsEnqueued never counts a
            // row-set that was not handed to the dispatcher.
            await dispatcher.EnqueueRowSetAsync(instanceId, batch, ct).ConfigureAwait(false);
            jobs.Advance(jobId, batch.Rows.RowCount);
        }
    }

    // A type whose cache is cold at the moment a row is decoded is noted against
    // its full URI and warned about once per backfill.
    private static EgressBatch SubstituteEnumValues(
        EgressBatch batch,
        IEgressMetadata? metadata,
        ISet<string> warned,
        ILogger? log)
    {
        // With no resolver there is nothing to wrap; cold types then come only from the
        // substitution's own out list.
        var fallback = metadata is null ? null : new RosterFallbackMetadata(metadata);
        // The wrapper is swapped in only for substitution so cold enumeration lookups are
        // collected rather than left unresolved.
        var result = EgressEnumValueSubstitution.Apply(batch with { Metadata = fallback }, out var coldTypes);
        // Restores the caller's metadata so the queued batch never carries the per-call fallback
        // wrapper.
        result = result with { Metadata = batch.Metadata };

        // Both sources are merged; a type may appear in both, and the warned set absorbs the
        // duplicate.
        var uncached = fallback is null
            ? coldTypes
            : coldTypes.Concat(fallback.Uncached).ToList();

        foreach (var typeUri in uncached)
        {
            // Add returns false for a type already warned about in this run, which suppresses the
            // repeat.
            if (!warned.Add(typeUri)) continue;

            log?.LogWarning(
                "Subscription '{Name}': the backfill ran before '{Type}' was cached (the members of an enumeration type, or the declaration of the subscription's type), so its keys are written as they are, not as {EnumValues}. Run the backfill again once the live subscription has been running.",
                batch.Subscription.Name, typeUri, batch.Subscription.EnumValues);
        }

        return result;
    }

    /// <summary>
    /// Records the enumeration types whose members are not cached yet and answers
    /// those member lookups as not declared; all other lookups pass through.
    /// </summary>
    private sealed class RosterFallbackMetadata(IEgressMetadata inner) : IEgressMetadata
    {
        /// <summary>
        /// A list with a Contains check keeps first-seen order, so the warnings come out in the
        /// order the types were met.
        /// </summary>
        private readonly List<string> _uncached = [];

        public IReadOnlyList<string> Uncached => _uncached;

        public EnumMemberLookup EnumMember(string enumTypeUri, string key)
        {
            var found = inner.EnumMember(enumTypeUri, key);
            // Only a cold cache is rewritten; a found or genuinely undeclared member passes
            // through unchanged.
            if (found.Status != MetadataLookupStatus.Unavailable) return found;

            if (!_uncached.Contains(enumTypeUri)) _uncached.Add(enumTypeUri);
            // Reporting the member as not declared leaves the key written as stored rather than
            // failing the row-set.
            return EnumMemberLookup.NotDeclared;
        }

        public MetadataLookup InstanceProperty(string instanceUri, string leafPath) =>
            inner.InstanceProperty(instanceUri, leafPath);

        public MetadataLookup InstanceLabel(string instanceUri) => inner.InstanceLabel(instanceUri);

        public MetadataLookup TypeLabel(string typeUri) => inner.TypeLabel(typeUri);

        public MetadataLookup PropertyLabel(string propertyUri) => inner.PropertyLabel(propertyUri);

        public EgressTypeDeclaration TypeDeclaration(string typeUri) => inner.TypeDeclaration(typeUri);

        public string? InstanceTypeUri(string instanceUri) => inner.InstanceTypeUri(instanceUri);
    }
}
