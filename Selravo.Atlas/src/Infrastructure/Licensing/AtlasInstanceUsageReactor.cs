using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Core.Metrics;

namespace Selravo.Atlas.Infrastructure.Licensing;

/// <summary>
/// Keeps the tracked instance usage (Entities, Relationships and InstanceProperties) equal to the
/// compiled world cache occupancy across every non-draft branch — the compiled world's
/// Entities + Relationships + Properties. Recomputed whenever a world is stored in or invalidated from
/// the cache.
/// </summary>
internal sealed class AtlasInstanceUsageReactor
{
    private readonly IWorldCache _cache;
    private readonly IUsageTracker? _usage;
    private readonly ILogger<AtlasInstanceUsageReactor> _logger;

    public AtlasInstanceUsageReactor(IWorldCacheEvents events, IWorldCache cache,
        ILogger<AtlasInstanceUsageReactor> logger, IUsageTracker? usage = null)
    {
        ArgumentNullException.ThrowIfNull(events);
        _cache = cache;
        _usage = usage;
        _logger = logger;
        // Both cache events trigger a full recount rather than an incremental adjustment, so a
        // missed or repeated event cannot leave the tracker drifting; the next event restores the
        // total.
        events.WorldStored += _ => Reconcile();
        events.WorldInvalidated += _ => Reconcile();
    }

    private void Reconcile()
    {
        // Without a tracker there is nothing to keep in step, and the cache is not walked at all.
        if (_usage == null) return;
        try
        {
            var total = default(CompiledInstanceCounts);
            // Draft branches are excluded, and an entry that Get no longer returns (for example,
            // invalidated between List and Get) simply adds nothing.
            foreach (var (branch, commit, _) in _cache.List())
                if (!DraftSessionNaming.IsDraftBranch(branch)
                    && _cache.Get(branch, commit) is { } world)
                    total += CompiledInstanceCounts.Of(world);

            // All three metrics are reconciled to absolute totals, so an empty cache drives each
            // of them to zero.
            _usage.Reconcile("Entities", total.Entities);
            _usage.Reconcile("Relationships", total.Relationships);
            _usage.Reconcile("InstanceProperties", total.Properties);
        }
        catch (Exception ex)
        {
            // A failed recount is only logged; it never propagates back into the cache operation
            // that raised the event.
            _logger.LogWarning(ex,
                "Recomputing the tracked Instances total after a world-cache change failed: {Error}", ex.Message);
        }
    }
}
