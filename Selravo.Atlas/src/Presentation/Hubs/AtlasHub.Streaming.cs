/*
 * Streams value data to hub clients as asynchronous sequences of row sets: one instance's aligned
 * rows over a time range, one property of an instance over a range, or the current snapshot of
 * every instance of a type in batches. Each method takes the caller's pinned branch and domain,
 * resolves its target through _resolver, and builds a retrieval from the resolution's cached world
 * and function registry. Row production is then handed to StreamInstanceAligned, StreamEntityRange
 * or InstanceProjection. A failed resolution surfaces as a HubException, and ct is passed to every
 * awaited helper.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Presentation.Hubs;

public sealed partial class AtlasHub : Hub
{
    // ── Streaming: single-value ──────────────────────────────────────────────

    /// <summary>
    /// Streams time-ordered, aligned per-instance rows for all projected aspects
    /// (series and constants) of one instance over the given range.
    /// </summary>
    /// <param name="instanceUri">Full URI of the instance.</param>
    /// <param name="fromTicks">Range start as <see cref="DateTime.Ticks"/> (UTC).</param>
    /// <param name="toTicks">Range end as <see cref="DateTime.Ticks"/> (UTC).</param>
    /// <param name="ct">Stops the stream when either the client disconnects or the caller cancels.</param>
    [RequireCapability(HubCapability.Streaming)]
    public async IAsyncEnumerable<ValueRowSetDto> StreamInstance(
        [Required] string instanceUri,
        [Range(0, long.MaxValue)] long fromTicks,
        [Range(0, long.MaxValue)] long toTicks,
        bool includeWatermarks = false,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(instanceUri);
        var identity = Pinned();
        // A null resolution becomes a HubException whose message carries the pinned branch, domain
        // and requested URI.
        var resolution = _resolver.ResolveInstance(identity.Branch, identity.Domain, instanceUri)
            ?? throw new HubException($"Could not resolve ({identity.Branch}/{identity.Domain}, {instanceUri}).");
        var world = resolution.Cached.World;
        var retrieval = _retrievalFactory.Create(world, resolution.Cached.FunctionRegistry);
        // The archetype's units are split once into series and constants, and both lists feed the
        // aligned stream.
        var (real, constants) = InstanceProjection.EnumerateUnits(world, resolution.Archetype);

        await foreach (var row in StreamInstanceAligned(
                           retrieval, resolution.EntityId, real, constants, fromTicks, toTicks, ct))
        {
            // Unless the caller asked for watermarks, each row is replaced by a copy made with a
            // with-expression whose Watermarks is null.
            yield return includeWatermarks ? row : row with { Watermarks = null };
        }
    }

    /// <summary>
    /// Streams one value property of one instance; unlike StreamInstance it has no watermark option
    /// and yields blocks unchanged.
    /// </summary>
    [RequireCapability(HubCapability.Streaming)]
    public async IAsyncEnumerable<ValueRowSetDto> StreamValue(
        [Required] string instanceUri,
        [Required] string propertyUri,
        [Range(0, long.MaxValue)] long fromTicks,
        [Range(0, long.MaxValue)] long toTicks,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(instanceUri);
        ArgumentNullException.ThrowIfNull(propertyUri);
        var identity = Pinned();
        // A null resolution is reported as a HubException saying the property is not a value
        // property of the instance.
        var resolution = _resolver.ResolveInstanceProperty(identity.Branch, identity.Domain, instanceUri, propertyUri)
            ?? throw new HubException($"'{propertyUri}' is not a value property of '{instanceUri}'.");
        var world = resolution.Cached.World;
        var retrieval = _retrievalFactory.Create(world, resolution.Cached.FunctionRegistry);

        await foreach (var block in StreamEntityRange(
                           retrieval, world, resolution.EntityId, resolution.ComponentId, propertyUri,
                           fromTicks, toTicks, ct))
        {
            yield return block;
        }
    }

    // ── Streaming: type snapshot ─────────────────────────────────────────────

    /// <summary>
    /// Streams the current snapshot row of every instance of the resolved type,
    /// in batches of up to 100 instances.
    /// </summary>
    private async IAsyncEnumerable<ValueRowSetDto> StreamTypeSnapshot(
        TypeResolution resolution,
        bool includeWatermarks,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var world = resolution.Cached.World;
        var retrieval = _retrievalFactory.Create(world, resolution.Cached.FunctionRegistry);
        var (real, constants) = InstanceProjection.EnumerateUnits(world, resolution.Archetype);
        var entities = EntitiesOfArchetype(world, resolution.Archetype.Id);
        // The time is captured once, so every snapshot row and every batch in this stream is taken
        // at the same instant.
        var nowTicks = DateTime.UtcNow.Ticks;
        var batch = new List<(string InstanceUri, IReadOnlyList<PointNormalizer.AlignedRow> Rows)>(100);

        foreach (var entityId in entities)
        {
            // Cancellation is checked for each entity before its snapshot is awaited.
            ct.ThrowIfCancellationRequested();
            var row = await InstanceProjection.SnapshotRowAsync(retrieval, entityId, real, constants, nowTicks, ct);
            // Entities without a snapshot row are skipped and do not count toward the batch size.
            if (row is null)
            {
                continue;
            }

            batch.Add((RowSetBuilder.ResolveInstanceUri(world, entityId), new[] { row }));
            // With 250 rows, this yields two batches of 100 here and the remaining 50 after the
            // loop.
            if (batch.Count == 100)
            {
                yield return AlignedBatch(real, constants, batch, includeWatermarks, nowTicks);
                // Emptied after yielding so the same list collects the next batch.
                batch.Clear();
            }
        }

        // Yields the final partial batch; nothing is yielded if no entity produced a row.
        if (batch.Count > 0)
        {
            yield return AlignedBatch(real, constants, batch, includeWatermarks, nowTicks);
        }
    }
}
