using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Presentation.Hubs;

public sealed partial class AtlasHub : Hub
{
    /// <summary>
    /// Streams property rows for one entity. Values on the atomic clock are read in one
    /// request over the whole range. Values with a declared time axis are read slice by
    /// slice. Each non-empty result is sent as soon as it is available.
    /// </summary>
    private static async IAsyncEnumerable<ValueRowSetDto> StreamEntityRange(
        IPropertyRetrievalService svc,
        World world,
        int entityId,
        int componentId,
        string propertyUri,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var registered = world.GetCompoundPropertyType(world.GetEntityArchetype(entityId), componentId);

        // The time axis: the compound's declared coordinate field, or the atomic
        // clock for a value that should ride the atom clock itself.
        var axis = registered?.TimeAxisFieldName;

        // A null axis covers both an unregistered property and one without a declared time field;
        // either way the range is read once against the atomic clock.
        if (axis is null)
        {
            ct.ThrowIfCancellationRequested();
            var result = await svc.ResolveRangeAsync(entityId, componentId,
                WindowRequest(AtomicAxisFallback, fromTicks, toTicks, true), ct);
            if (result.Values.Count > 0)
                yield return RangeRowSetBuilder.Project(propertyUri, result.Values, registered,
                    result.TimeAxisField, DateTime.UtcNow.Ticks);
            yield break;
        }

        // Slices run from fromTicks in SliceTicks steps; the step that passes toTicks is clamped
        // and flagged last. Example: a range of 2.5 slices gives [0,1), [1,2) and [2,2.5]. If
        // fromTicks is after toTicks the loop never runs and nothing is sent.
        for (var from = fromTicks; from <= toTicks; from += SliceTicks)
        {
            ct.ThrowIfCancellationRequested();
            // Only the last window is flagged, so the final request is the one that covers toTicks
            // itself.
            var isLast = from + SliceTicks > toTicks;
            var to = isLast ? toTicks : from + SliceTicks;
            var result = await svc.ResolveRangeAsync(entityId, componentId,
                WindowRequest(axis, from, to, isLast), ct);
            if (result.Values.Count > 0)
                yield return RangeRowSetBuilder.Project(propertyUri, result.Values, registered,
                    result.TimeAxisField, DateTime.UtcNow.Ticks);
        }
    }

    /// <summary>
    /// Multi-entity streaming. One registered-property check and one slice walk
    /// within this call; the results of all entities are combined per slice.
    /// </summary>
    private static async IAsyncEnumerable<ValueRowSetDto> StreamEntitiesRange(
        IPropertyRetrievalService svc,
        World world,
        IReadOnlyList<int> entityIds,
        int componentId,
        string propertyUri,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The first entity's archetype decides the axis for the whole batch, so all entities are
        // assumed to share it. With no entities the component-level type is used instead, and the
        // loops below add nothing.
        var registered = entityIds.Count > 0
            ? world.GetCompoundPropertyType(world.GetEntityArchetype(entityIds[0]), componentId)
            : world.GetCompoundPropertyType(componentId);
        var axis = registered?.TimeAxisFieldName;

        if (axis is null)
        {
            ct.ThrowIfCancellationRequested();

            // Atom-clock compounds: one request per entity over the whole range.
            var all = new List<(string EntityUri, IReadOnlyList<CompoundValue> Values)>(entityIds.Count);
            string? time = null;
            foreach (var entityId in entityIds)
            {
                var result = await svc.ResolveRangeAsync(entityId, componentId,
                    WindowRequest(AtomicAxisFallback, fromTicks, toTicks, true), ct);
                if (result.Values.Count == 0)
                    continue;
                // The first non-empty result sets the axis field name for the combined rows; later
                // results do not replace it.
                time ??= result.TimeAxisField;  // all instances of a type share the axis
                all.Add((RowSetBuilder.ResolveInstanceUri(world, entityId), result.Values));
            }

            if (all.Count > 0)
                yield return RangeRowSetBuilder.ProjectMulti(propertyUri, all, registered,
                    time, DateTime.UtcNow.Ticks);
            yield break;
        }

        for (var from = fromTicks; from <= toTicks; from += SliceTicks)
        {
            ct.ThrowIfCancellationRequested();
            var isLast = from + SliceTicks > toTicks;
            var to = isLast ? toTicks : from + SliceTicks;
            var slice = new List<(string EntityUri, IReadOnlyList<CompoundValue> Values)>(entityIds.Count);
            string? time = null;
            foreach (var entityId in entityIds)
            {
                // Cancellation is checked per entity as well, so a large batch stops between
                // requests and not only between slices.
                ct.ThrowIfCancellationRequested();
                var result = await svc.ResolveRangeAsync(entityId, componentId,
                    WindowRequest(axis, from, to, isLast), ct);
                if (result.Values.Count == 0)
                    continue;
                time ??= result.TimeAxisField;
                slice.Add((RowSetBuilder.ResolveInstanceUri(world, entityId), result.Values));
            }

            // If every entity is empty for a slice, nothing is sent. The declared axis name is
            // used when no result supplied one.
            if (slice.Count > 0)
                yield return RangeRowSetBuilder.ProjectMulti(propertyUri, slice, registered,
                    time ?? axis, DateTime.UtcNow.Ticks);
        }
    }
}
