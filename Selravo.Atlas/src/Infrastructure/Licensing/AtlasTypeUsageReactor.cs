using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Core.Metrics;
using Microsoft.Extensions.Logging;

namespace Selravo.Atlas.Infrastructure.Licensing;

/// <summary>
/// Keeps the tracked Types totals equal to the figures <see cref="AtlasOntologyCounts"/> measures
/// (#1238), reconciling the shared usage ledger.
///
/// <para>
/// Subscribing to <see cref="IWorldCacheEvents"/> reconciles on every store and every invalidation of a
/// world, and on nothing else.
/// </para>
///
/// <para>
/// Reconciliation is idempotent, so the figure converges on the last world change.
/// </para>
/// </summary>
internal sealed class AtlasTypeUsageReactor
{
    public AtlasTypeUsageReactor(
        IWorldCacheEvents events,
        AtlasOntologyCounts counts,
        ILogger<AtlasTypeUsageReactor> logger,
        IUsageTracker? usage = null)
    {
        // Only the events are checked: the handlers are attached to them in this constructor, so a
        // null would fail at once anyway.
        ArgumentNullException.ThrowIfNull(events);

        _counts = counts;
        _usage = usage;
        _logger = logger;

        // Both handlers run Reconcile on whatever thread raises the event, and block that thread
        // until the count finishes.
        events.WorldStored += _ => Reconcile();
        events.WorldInvalidated += _ => Reconcile();
    }

    private readonly AtlasOntologyCounts _counts;
    private readonly IUsageTracker? _usage;
    private readonly ILogger<AtlasTypeUsageReactor> _logger;

    private void Reconcile()
    {
        // With no tracker registered, the event does no counting work at all.
        if (_usage is null)
        {
            return;
        }

        try
        {
            // Each of the three kinds is reconciled to its measured total.
            var counts = _counts.CountLicensedTypeKindsAsync(CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            _usage.Reconcile(AtlasUsageMetrics.EntityTypes, counts.EntityTypes);
            _usage.Reconcile(AtlasUsageMetrics.RelationshipTypes, counts.RelationshipTypes);
            _usage.Reconcile(AtlasUsageMetrics.PropertyTypes, counts.PropertyTypes);
        }
        catch (Exception ex)
        {
            // A failure is only logged and the ledger keeps its previous figures until the next
            // world change reconciles it.
            _logger.LogWarning(
                ex,
                "Recomputing the tracked Types total after a world-cache change failed: {Error}",
                ex.Message);
        }
    }
}
