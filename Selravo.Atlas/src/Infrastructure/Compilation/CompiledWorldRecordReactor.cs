using Microsoft.Extensions.Logging;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Bridges the <see cref="ICompiledWorldRecordStore"/> with
/// <see cref="IWorldCacheEvents"/>: a stored world writes a record;
/// an invalidation removes it.
/// </summary>
/// <remarks>
/// Disk persistence of the same envelopes is owned by
/// <see cref="CompileCache"/>; this reactor is the metadata-only path
/// — one JSON file in the data directory rather than one per (branch,
/// domain).
/// </remarks>
public sealed class CompiledWorldRecordReactor
{
    private readonly ICompiledWorldRecordStore _store;
    private readonly ILogger<CompiledWorldRecordReactor> _logger;

    public CompiledWorldRecordReactor(
        IWorldCacheEvents events,
        ICompiledWorldRecordStore store,
        ILogger<CompiledWorldRecordReactor> logger)
    {
        _store = store;
        _logger = logger;
        // Subscribing here ties the record lifetime to the cache events, so this instance must be
        // constructed before the first store or invalidation for the file to stay in step.
        events.WorldStored += OnWorldStored;
        events.WorldInvalidated += OnWorldInvalidated;
    }

    private void OnWorldStored(WorldStored evt)
    {
        var cached = evt.Cached;
        // Upsert replaces any earlier record with the same branch and domain, so only the latest
        // compile per key survives.
        _store.Upsert(new CompiledWorldRecord(
            cached.Branch, cached.Domain, cached.CompiledAtSha, cached.CompiledAt));
        _logger.LogDebug(
            "Recorded compile of {Branch}/{Domain} at sha {Sha}",
            cached.Branch, cached.Domain, cached.CompiledAtSha);
    }

    private void OnWorldInvalidated(WorldInvalidated evt)
    {
        // The returned bool is ignored; invalidating a key with no record is a no-op.
        _store.Remove(evt.Branch, evt.Domain);
        _logger.LogDebug(
            "Removed compile record for {Branch}/{Domain} on invalidate",
            evt.Branch, evt.Domain);
    }
}
