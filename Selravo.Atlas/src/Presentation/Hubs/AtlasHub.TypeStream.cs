/*
 * Streams hub data as async sequences: aligned value rows for a set of entities, and a live
 * description of one type at the pinned branch and domain. The row stream fetches rows entity by
 * entity and sends one row set per snapshot or time slice. The type stream subscribes to
 * world-store events through a channel before it reads the cached world. It yields a seed
 * description, then only shape changes, and ends with a tombstone if the type disappears. Its
 * finally block unsubscribes and completes the channel.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Presentation.Hubs;

public sealed partial class AtlasHub : Hub
{
    /// <summary>
    /// Aligned value rows for the given entities. With no series requested, one snapshot
    /// row set at <paramref name="toTicks"/>; otherwise one row set per time slice from
    /// <paramref name="fromTicks"/> through <paramref name="toTicks"/>. Entities without
    /// rows are left out, and empty row sets are not sent.
    /// </summary>
    private static async IAsyncEnumerable<ValueRowSetDto> StreamAlignedRowsAsync(
        IPropertyRetrievalService svc,
        World world,
        IReadOnlyList<int> entityIds,
        IReadOnlyList<InstanceProjection.SeriesUnit> series,
        IReadOnlyList<InstanceProjection.ConstantUnit> constants,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // With no series, only a snapshot at toTicks is built and fromTicks is ignored.
        if (series.Count == 0)
        {
            var snapshotRows = new List<(string, IReadOnlyList<PointNormalizer.AlignedRow>)>(entityIds.Count);
            foreach (var entityId in entityIds)
            {
                ct.ThrowIfCancellationRequested();
                var row = await InstanceProjection.SnapshotRowAsync(svc, entityId, series, constants, toTicks, ct);
                if (row is not null)
                    snapshotRows.Add((RowSetBuilder.ResolveInstanceUri(world, entityId),
                        new PointNormalizer.AlignedRow[] { row }));
            }
            // If no entity had a row, the stream ends without yielding anything.
            if (snapshotRows.Count > 0)
                yield return InstanceProjection.BuildAlignedRowset(
                    series, constants, snapshotRows, true, DateTime.UtcNow.Ticks);
            yield break;
        }

        // Slices step by SliceTicks, so from 0 to 25 with a step of 10 gives [0,10], [10,20] and a
        // last slice [20,25]. When the range is an exact multiple, for example 0 to 20, the last
        // slice is [20,20]. If fromTicks is greater than toTicks, no slice runs.
        for (long sliceFrom = fromTicks; sliceFrom <= toTicks; sliceFrom += SliceTicks)
        {
            ct.ThrowIfCancellationRequested();
            // The last slice is clipped to toTicks and flagged, so AlignEntitySliceAsync can treat
            // its end differently from the shared inner boundaries.
            bool lastSlice = sliceFrom + SliceTicks > toTicks;
            long sliceTo = lastSlice ? toTicks : sliceFrom + SliceTicks;
            var sliceRows = new List<(string, IReadOnlyList<PointNormalizer.AlignedRow>)>(entityIds.Count);
            foreach (var entityId in entityIds)
            {
                ct.ThrowIfCancellationRequested();
                var aligned = await AlignEntitySliceAsync(
                    svc, entityId, series, constants, sliceFrom, sliceTo, lastSlice, ct);
                if (aligned.Count > 0)
                    sliceRows.Add((RowSetBuilder.ResolveInstanceUri(world, entityId), aligned));
            }
            // Slices where no entity produced rows send no frame.
            if (sliceRows.Count == 0) continue;
            yield return InstanceProjection.BuildAlignedRowset(
                series, constants, sliceRows, true, DateTime.UtcNow.Ticks);
        }
    }

    /// <summary>
    /// Type stream at the pinned world: the type is resolved as an enum label or through
    /// the type resolver. Seed snapshot of the resolved type, then one entry per
    /// re-materialization whose shape actually changed, or a tombstone once the type is gone.
    /// </summary>
    public async IAsyncEnumerable<TypeDescriptionDto> StreamTypeAsync(
        string typeUri,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (typeUri is null)
            throw new ArgumentNullException(nameof(typeUri));
        var pinned = Pinned();
        string branch = pinned.Branch;
        string domain = pinned.Domain;

        // Subscribe before seeding so no re-materialization falls in the gap.
        var channel = Channel.CreateUnbounded<Atlas.Infrastructure.Compilation.CachedWorld>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
        // The handler runs on whichever thread raises WorldStored, so the channel allows several
        // writers. Because it is unbounded, TryWrite only fails once the channel is completed.
        void Forward(Atlas.Infrastructure.Compilation.WorldStored stored)
        {
            if (stored.Cached.Branch == branch && stored.Cached.Domain == domain)
                channel.Writer.TryWrite(stored.Cached);
        }
        _worldCacheEvents.WorldStored += Forward;
        try
        {
            // If no world is cached yet, the enum lookup is skipped and resolution falls through
            // to the resolver.
            var world = _worldCache.Get(branch, domain)?.World;
            var enumType = world?.FindEnumTypeByLabel(typeUri);
            // Enum labels take precedence over archetypes, and the loop below checks them in the
            // same order.
            var current = enumType is not null
                ? TypeDescriptionBuilder.BuildEnum(world!, enumType, DateTime.UtcNow.Ticks)
                : _resolver.ResolveType(branch, domain, typeUri) is { } r
                    ? TypeDescriptionBuilder.Build(r.Cached.World, r.Archetype, DateTime.UtcNow.Ticks)
                    : throw new HubException($"Could not resolve ({branch}/{domain}, {typeUri}).");
            yield return current;

            // Worlds stored between subscribing and seeding are already queued, so the first
            // entries may repeat the seed's shape and be skipped.
            await foreach (var cached in channel.Reader.ReadAllAsync(ct))
            {
                var w = cached.World;
                var enumDef = w.FindEnumTypeByLabel(typeUri);
                var arch = enumDef is null ? w.FindArchetypeByLabel(typeUri) : null;
                var now = DateTime.UtcNow.Ticks;
                if (arch is null && enumDef is null)
                {
                    // The tombstone keeps the last sent URI and kind, takes the new world's
                    // generation, and ends the stream.
                    yield return TypeDescriptionBuilder.Tombstone(
                        current.TypeUri, current.Kind, w.Generation, now);
                    break;
                }
                var next = arch is not null
                    ? TypeDescriptionBuilder.Build(w, arch, now)
                    : TypeDescriptionBuilder.BuildEnum(w, enumDef!, now);
                // Because current only advances on a change, each world is compared with the last
                // shape actually sent.
                if (TypeDescriptionBuilder.SameShape(current, next)) continue; // value-only: no frame
                current = next;
                yield return next;
            }
        }
        finally
        {
            // This runs on normal end, tombstone, cancellation or error, so the handler never
            // outlives the stream.
            _worldCacheEvents.WorldStored -= Forward;
            channel.Writer.TryComplete();
        }
    }
}
