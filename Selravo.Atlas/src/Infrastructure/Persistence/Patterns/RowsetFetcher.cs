using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

/// <summary>
/// Shared rowset fetch helper for the instance-mapper clusters
/// (<see cref="PatternMappingService"/> + <see cref="PatternPullService"/>).
/// Wraps <see cref="IExternalDataStore.GetRowsetAsync"/> with the standard
/// "no predicate / no sort / unbounded / take-all" pattern-walker shape and
/// drops the per-response <c>AppliedFilter</c> provenance.
/// </summary>
internal sealed class RowsetFetcher
{
    private readonly IExternalDataStore _store;

    public RowsetFetcher(IExternalDataStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Fetch the full CompoundRowSet at <paramref name="bindingPath"/> with the pattern-walker's standard
    /// "no filter / no sort / no skip / no take" envelope.
    /// </summary>
    public async ValueTask<CompoundRowSet> FetchAsync(string bindingPath, CancellationToken ct = default)
    {
        // The two trailing nulls are left unbounded, so the store returns every row rather than a
        // page.
        var envelope = new PushdownRequest(
            Predicate: null,
            SortKeys: Array.Empty<PushdownSortKey>(),
            null,
            null);
        var response = await _store.GetRowsetAsync(bindingPath, envelope, ct);
        // Only the rows are kept; any applied-filter provenance on the response is discarded here.
        return response.Rows;
    }
}
