using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Selravo.Explorer.Services;

/// <summary>
/// Copy-on-write snapshot of the configured-sources table mapping
/// <c>source_id -> source_type</c>. The view is rebuilt as a whole from the source records;
/// readers do an O(1) dictionary lookup against the latest snapshot.
/// </summary>
public sealed class SourceRegistry
{
    private volatile IReadOnlyDictionary<string, string> _map
        = ImmutableDictionary<string, string>.Empty;

    /// <summary>
    /// Looks up the source type discriminator for a given source id, or <c>null</c> when the
    /// id isn't in the current snapshot.
    /// </summary>
    public string? ResolveType(string sourceId)
        => _map.TryGetValue(sourceId, out string? type) ? type : null;

    /// <summary>
    /// Atomically replaces the snapshot with a new view of the supplied source records.
    /// </summary>
    internal void Rebuild(IEnumerable<Selravo.Explorer.Migration.Sources.SourceRecordView> records)
    {
        // Source ids are matched case-insensitively here, while SubscriptionRegistry and
        // SourceMetricsTracker key them ordinally.
        var builder = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Selravo.Explorer.Migration.Sources.SourceRecordView record in records)
        {
            // Indexer assignment means the last record wins when ids differ only in case.
            builder[record.Id] = record.Type;
        }
        // Publishing is a single volatile reference swap, so concurrent ResolveType calls never
        // observe a half-built map.
        _map = builder.ToImmutable();
    }
}
