using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Hub-layer INSTANCE projection: enumerates an archetype's value-bearing units, resolves one
/// entity's snapshot row for them, and projects aligned rows into an instance row set.
/// </summary>
internal static class InstanceProjection
{
    /// <summary>
    /// One Compound property to expose as a series: the parent it resolves under, its typed
    /// descriptor, and its time-axis field name.
    /// </summary>
    internal readonly record struct SeriesUnit(int ParentCompId, string ParentUri,
                                               CompoundTypeDescriptor Descriptor, string AxisField);

    /// <summary>One scalar property to expose as a constant column, with its type uri.</summary>
    internal readonly record struct ConstantUnit(int CompId, string Uri, string TypeUri);

    /// <summary>
    /// Enumerate an archetype's value-bearing units. Returns Compound property series
    /// and scalar constant columns; <see cref="SnapshotRowAsync"/> resolves them.
    /// </summary>
    internal static (List<SeriesUnit> Series, List<ConstantUnit> Constants) EnumerateUnits(
        World world, Archetype archetype)
    {
        var series = new List<SeriesUnit>();
        var seenCompound = new HashSet<int>();
        var constants = new List<ConstantUnit>();

        foreach (var compId in archetype.ComponentIds)
        {
            var uri = world.Components.GetName(compId);
            // Only the first character is checked, so "@x" is skipped while "x@y" is still
            // considered.
            if (uri.StartsWith('@')) continue; // `@`-prefixed components are never a series/column

            if (world.TryGetCompoundLeafBinding(archetype, compId,
                    out var compoundBinding, out _))
            {
                // Several leaf components can share one compound, so later code works on the
                // compound id, not the leaf id.
                var compoundCompId = compoundBinding!.CompoundComponentId;
                if (world.TryGetCompositeEntityBinding(compoundCompId, out var composite)
                    && composite is not null)
                {
                    // Composite field exposure: each member field with its own property
                    // binding is a series; the other member fields are constants.
                    if (seenCompound.Add(compoundCompId))
                        AddCompositeFieldUnits(world, archetype, composite, series, constants);
                }
                else if (seenCompound.Add(compoundCompId))
                {
                    series.Add(new SeriesUnit(compoundCompId,
                        world.Components.GetName(compoundCompId),
                        compoundBinding.Descriptor,
                        compoundBinding.Descriptor.TimeAxisFieldName));
                }
                // A leaf is never also a constant, even when its compound was already handled.
                continue;
            }

            // These two checks keep compound mentions and composite roots from being emitted as
            // scalar constants.
            if (world.GetCompoundPropertyType(archetype, compId) is not null) continue;      // compound-mention fact
            if (world.TryGetCompositeEntityBinding(compId, out _)) continue;                 // composite root

            // Leafless scalar property.
            constants.Add(new ConstantUnit(compId, uri,
                world.TryGetScalarPropertyRange(archetype, compId)));
        }

        return (series, constants);
    }

    /// <summary>Expose a composite's member fields, in descriptor order: a member with its own
    /// property binding becomes a series, any other member a constant.</summary>
    private static void AddCompositeFieldUnits(World world, Archetype archetype,
        CompositeEntityBinding composite, List<SeriesUnit> series, List<ConstantUnit> constants)
    {
        foreach (var field in composite.Descriptor.Fields)
        {
            // A descriptor field with no mapped member component is dropped and becomes neither a
            // series nor a constant.
            if (!composite.MemberToComponentId.TryGetValue(field.Name, out var memberCompId)) continue;
            if (world.TryGetCompoundPropertyBinding(archetype, memberCompId, out var fb) && fb is not null)
                series.Add(new SeriesUnit(memberCompId, world.Components.GetName(memberCompId),
                    fb.Descriptor, fb.Descriptor.TimeAxisFieldName));
            else
                constants.Add(new ConstantUnit(memberCompId, world.Components.GetName(memberCompId),
                    world.TryGetScalarPropertyRange(archetype, memberCompId)));
        }
    }

    /// <summary>
    /// Resolve one entity's values for the given units at <paramref name="atTicks"/>, keyed by
    /// unit uri. Returns null when there are no units.
    /// </summary>
    internal static async ValueTask<PointNormalizer.AlignedRow?> SnapshotRowAsync(
        IPropertyRetrievalService svc, int entityId, IReadOnlyList<SeriesUnit> series,
        IReadOnlyList<ConstantUnit> constants, long atTicks, CancellationToken ct)
    {
        // Null rather than an empty row, so callers can tell "nothing to resolve" apart from a row
        // at this tick.
        if (series.Count == 0 && constants.Count == 0) return null;

        // Ordinal keys: uris match only on exact case and characters. If two units share a uri,
        // the later resolved value overwrites the earlier one.
        var values = new Dictionary<string, object?>(series.Count + constants.Count, StringComparer.Ordinal);
        // Resolves one unit at a time in order; each await finishes before the next call starts.
        foreach (var unit in series)
            values[unit.ParentUri] = await svc.ResolveAtAsync(entityId, unit.ParentCompId, atTicks, ct);
        foreach (var unit in constants)
            values[unit.Uri] = await svc.ResolveAtAsync(entityId, unit.CompId, atTicks, ct);

        return new PointNormalizer.AlignedRow(atTicks, values);
    }

    /// <summary>Build a nested compound value from a snapshot keyed by component id, mapping
    /// each leaf path ("a.b.c") to its component id.</summary>
    internal static CompoundValue SnapshotToCompoundValue(CompoundTypeDescriptor descriptor,
        IReadOnlyDictionary<string, int> leafPathToCompId, IReadOnlyDictionary<int, object?> snapshot)
        => BuildCompound(descriptor, leafPathToCompId, snapshot, null);

    private static CompoundValue BuildCompound(CompoundTypeDescriptor descriptor,
        IReadOnlyDictionary<string, int> leafPathToCompId, IReadOnlyDictionary<int, object?> snapshot, string? prefix)
    {
        var values = new object?[descriptor.Fields.Length];
        for (var i = 0; i < descriptor.Fields.Length; i++)
        {
            var field = descriptor.Fields[i];
            // Paths are dot-joined from the root, e.g. field "c" under nested "a" then "b" gives
            // "a.b.c", which must match the leafPathToCompId keys.
            var path = prefix is null ? field.Name : prefix + "." + field.Name;
            var nested = field.NestedCompound;
            // A leaf with no mapping or no snapshot entry becomes null, so the compound always has
            // one slot per descriptor field.
            values[i] = nested is not null
                ? BuildCompound(nested, leafPathToCompId, snapshot, path)
                : leafPathToCompId.TryGetValue(path, out var compId) && snapshot.TryGetValue(compId, out var value) ? value : null;
        }
        return new CompoundValue(descriptor, values);
    }

    /// <summary>
    /// Flatten per-entity aligned rows into one column per unit and project them as an instance
    /// row set. In type mode each row also carries its entity uri.
    /// </summary>
    internal static ValueRowSetDto BuildAlignedRowset(IReadOnlyList<SeriesUnit> series,
        IReadOnlyList<ConstantUnit> constants,
        IReadOnlyList<(string EntityUri, IReadOnlyList<PointNormalizer.AlignedRow> Rows)> perEntity,
        bool typeMode, long emitTicks)
    {
        var rowCount = 0;
        // Total rows over all entities size every column once, e.g. entities with 2 and 3 rows
        // give 5.
        foreach (var (_, rows) in perEntity) rowCount += rows.Count;

        var anchors = new long[rowCount];
        // Entity uris are only filled in type mode; otherwise a null array is passed through to
        // the projection.
        var entityUris = typeMode ? new string[rowCount] : null;
        var seriesColumns = new object?[series.Count][];
        for (var i = 0; i < series.Count; i++) seriesColumns[i] = new object?[rowCount];
        var constantColumns = new object?[constants.Count][];
        for (var i = 0; i < constants.Count; i++) constantColumns[i] = new object?[rowCount];

        var rowIndex = 0;
        // Rows are laid out entity by entity in input order, so row i of every column and of
        // anchors belongs to the same entity and anchor.
        foreach (var (entityUri, rows) in perEntity)
        {
            foreach (var row in rows)
            {
                anchors[rowIndex] = row.Anchor;
                if (entityUris is not null) entityUris[rowIndex] = entityUri;
                for (var i = 0; i < series.Count; i++)
                    seriesColumns[i][rowIndex] = row.Values.TryGetValue(series[i].ParentUri, out var seriesValue) ? seriesValue : null;
                for (var i = 0; i < constants.Count; i++)
                    constantColumns[i][rowIndex] = row.Values.TryGetValue(constants[i].Uri, out var constantValue) ? constantValue : null;
                rowIndex++;
            }
        }

        // Series groups come before constant groups, each in unit order, so column order follows
        // the enumeration order.
        var groups = new List<RangeRowSetBuilder.InstanceColumnGroup>(series.Count + constants.Count);
        for (var i = 0; i < series.Count; i++)
            groups.Add(new RangeRowSetBuilder.InstanceColumnGroup(series[i].ParentUri, series[i].Descriptor, null, seriesColumns[i]));
        for (var i = 0; i < constants.Count; i++)
            groups.Add(new RangeRowSetBuilder.InstanceColumnGroup(constants[i].Uri, null, constants[i].TypeUri, constantColumns[i]));

        return RangeRowSetBuilder.ProjectInstanceAligned(groups, anchors, entityUris, emitTicks);
    }
}
