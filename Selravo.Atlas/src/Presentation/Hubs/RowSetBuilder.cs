using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Row set construction helpers — thin wrappers that build entity-level
/// RowSets for hub dissemination. Each method supports three cases:
///
/// 1. Single slot (primitive component) — one row set, one column.
///    Used when the changed/read slot is a top-level primitive component.
///
/// 2. Compound (composite root or composite sub-component) — one row set,
///    one column per leaf primitive at depth ≥ 1. Reassembles the broadcast
///    column layout from the store's per-leaf sparse representation.
///
/// 3. Full entity (bundle / delta write) — one row set, one column per
///    primitive component mapped to an IColumn. The IIdentity column
///    (pseudo-component, not mapped to IColumn) is excluded — it's a
///    sentinel, not real data.
/// </summary>
internal static class RowSetBuilder
{
    /// <summary>
    /// Build a single-column RowSet at entity-level framing.
    /// Row index 0 = the entity at the given row in the archetype.
    /// </summary>
    public static CompoundRowSet SingleColumn(
        string propertyUri, IColumn internalCol, int row,
        string? xsdRangeUri = null)
    {
        // Row count 1 with a single column; the cell is read from internalCol at row.
        return new CompoundRowSet(1, new[] { RowSetWriter.SingleCell(
            propertyUri, internalCol, row, xsdRangeUri) });
    }

    public static CompoundRowSet SingleColumnFromValue(
        string propertyUri, object? value, string? xsdRangeUri = null)
    {
        // The value is wrapped directly, so no store read happens; a null value still builds a
        // cell.
        return new CompoundRowSet(1, new[] { RowSetWriter.SingleCellFromValue(
            propertyUri, value, xsdRangeUri) });
    }

    /// <summary>
    /// Full entity row from store state, with one column overridden (the
    /// one that just changed). Used for post-delta dissemination where
    /// other observers need the full entity state (their slot's
    /// column may have been null before).
    ///
    /// Each entry carries its IColumn's canonical XsdRange if declared.
    /// </summary>
    public static CompoundRowSet FullRowWithOverride(
        World world, int entityId, Archetype archetype,
        int changedComponentId, object? changedValue)
    {
        // Only the row is used; the entity's archetype returned here is ignored in favour of the
        // caller's archetype, so the two must agree for the row index to be valid.
        var (_, row) = world.GetEntity(entityId);
        var ids = archetype.ComponentIds;
        var columns = new List<Column>(ids.Length);

        for (var i = 0; i < ids.Length; i++)
        {
            var col = archetype.GetColumnUntyped(ids[i]);
            // A null column means the component has no dense storage in this archetype, so it
            // cannot be a row cell and no column is emitted for it.
            if (col is null) continue; // sparse / tag / IIdentity / etc.

            var uri = world.Components.GetName(ids[i]);
            // Names starting with '@' are pseudo-components with no row data, so they are left out
            // of the broadcast.
            if (uri.StartsWith('@')) continue; // @IIdentity pseudo-component

            var xsdRange = GetColumnXsdRange(world, archetype, ids[i]);
            // The changed component takes the caller's value instead of the store cell; every
            // other column is read from the store at this entity's row.
            columns.Add(ids[i] == changedComponentId
                ? RowSetWriter.SingleCellFromValue(uri, changedValue, xsdRange)
                : RowSetWriter.SingleCell(uri, col, row, xsdRange));
        }

        return new CompoundRowSet(1, columns.ToArray());
    }

    /// <summary>
    /// Delta entity row with a typed changed value.
    /// Returns the row set AND a null-mask (per column): mask[i] = true means
    /// the cell is present, false means null/absent.
    /// Used for selective fan-out to per-observer hubs.
    /// </summary>
    public static MaskedRows DeltaRowFromValue(
        World world, int entityId, Archetype archetype,
        int changedComponentId, object? changedValue)
    {
        var (_, row) = world.GetEntity(entityId);
        var ids = archetype.ComponentIds;
        var columns = new List<Column>(ids.Length);
        var present = new List<bool>(ids.Length);

        // Columns and mask are only appended together, after both skip checks, so Present[i]
        // always matches column i; skipping one without the other would shift every later flag.
        for (var i = 0; i < ids.Length; i++)
        {
            var col = archetype.GetColumnUntyped(ids[i]);
            if (col is null) continue; // sparse — skip entirely
            var uri = world.Components.GetName(ids[i]);
            if (uri.StartsWith('@')) continue; // skip @IIdentity

            var xsdRange = GetColumnXsdRange(world, archetype, ids[i]);
            var isChanged = ids[i] == changedComponentId;
            columns.Add(isChanged
                ? RowSetWriter.SingleCellFromValue(uri, changedValue, xsdRange)
                : RowSetWriter.SingleNullCell(uri, col, row, xsdRange));
            // Only the changed component is marked present, even when changedValue is null, so
            // receivers write that value and skip the rest.
            present.Add(isChanged);
        }

        return new MaskedRows(new CompoundRowSet(1, columns.ToArray()), present.ToArray());
    }

    /// <summary>
    /// Build a single-column RowSet with a null cell, paired with a null-mask.
    /// Used when a hub no longer matches an entity after a fan-in mutation
    /// (e.g. required slot was cleared). Observers delete the corresponding row.
    /// </summary>
    public static MaskedRows SingleColumnNull(
        string propertyUri, IColumn internalCol,
        string? xsdRangeUri = null)
    {
        // The mask holds a single false, so receivers read this as absent rather than as a value
        // to write.
        var rs = new CompoundRowSet(1, new[] { RowSetWriter.SingleNullCell(propertyUri, internalCol, xsdRangeUri) });
        return new MaskedRows(rs, new[] { false });
    }

    /// <summary>
    /// Full entity RowSet from store state — every primitive column is present.
    /// Used for bundle creation and bulk writes that bypass per-field deltas.
    /// </summary>
    public static CompoundRowSet FullRow(World world, int entityId, Archetype archetype)
    {
        var (_, row) = world.GetEntity(entityId);
        var ids = archetype.ComponentIds;
        var columns = new List<Column>(ids.Length);

        for (var i = 0; i < ids.Length; i++)
        {
            var col = archetype.GetColumnUntyped(ids[i]);
            if (col is null) continue; // pseudo-component / tag / sparse: not a dense row cell

            var uri = world.Components.GetName(ids[i]);
            if (uri.StartsWith('@')) continue; // skip @IIdentity pseudo-component

            var xsdRange = GetColumnXsdRange(world, archetype, ids[i]);
            columns.Add(RowSetWriter.SingleCell(uri, col, row, xsdRange));
        }

        return new CompoundRowSet(1, columns.ToArray());
    }

    /// <summary>
    /// Delta entity row — only the changed column has data, all others are null.
    /// </summary>
    public static MaskedRows DeltaRow(World world, int entityId, Archetype archetype,
        int changedComponentId)
    {
        var (_, row) = world.GetEntity(entityId);
        var ids = archetype.ComponentIds;
        var columns = new List<Column>(ids.Length);
        var present = new List<bool>(ids.Length);

        for (var i = 0; i < ids.Length; i++)
        {
            var col = archetype.GetColumnUntyped(ids[i]);
            if (col is null) continue; // sparse — skip entirely
            var uri = world.Components.GetName(ids[i]);
            if (uri.StartsWith('@')) continue; // skip @IIdentity

            var xsdRange = GetColumnXsdRange(world, archetype, ids[i]);
            var isChanged = ids[i] == changedComponentId;
            columns.Add(isChanged
                ? RowSetWriter.SingleCell(uri, col, row, xsdRange)
                : RowSetWriter.SingleNullCell(uri, col, row, xsdRange));
            // Same pairing as in DeltaRowFromValue, except the changed cell is read from the store
            // at this row rather than taken from a caller value.
            present.Add(isChanged);
        }

        return new MaskedRows(new CompoundRowSet(1, columns.ToArray()), present.ToArray());
    }

    /// <summary>
    /// Full entity row with all column cells null — used for hydration when
    /// the mutated component is not in this archetype (fall-in case): observers
    /// need the complete row set to re-select all properties.
    /// Also returns a null-mask (all false) for observer ingest.
    /// </summary>
    public static MaskedRows FullRowAllNulls(World world, Archetype archetype)
    {
        var ids = archetype.ComponentIds;
        var columns = new List<Column>(ids.Length);
        for (int i = 0; i < ids.Length; i++)
        {
            var col = archetype.GetColumnUntyped(ids[i]);
            if (col is null) continue;
            var uri = world.Components.GetName(ids[i]);
            if (uri.StartsWith('@')) continue;
            var xsdRange = GetColumnXsdRange(world, archetype, ids[i]);
            columns.Add(RowSetWriter.SingleNullCell(uri, col, xsdRange));
        }
        // new bool[columns.Count] is all false, so every cell in this row is marked absent and
        // receivers skip them all; its length matches the columns kept, not ids.Length, because
        // skipped components add no column.
        return new MaskedRows(new CompoundRowSet(1, columns.ToArray()), new bool[columns.Count]);
    }

    /// <summary>
    /// Build a compound RowSet (one row, N property columns) from store state.
    /// <paramref name="leafComponentIds"/> are the per-leaf primitive component IDs
    /// for the composite's direct leaves at depth ≥ 1. Used for:
    /// - Composite root slot changes: leaves = FlattenedLeafIds
    /// - Leaf component changes: leaves = the binding's per-leaf component IDs
    /// (only the relevant composite's leaves vector)
    /// </summary>
    public static CompoundRowSet CompoundRow(
        World world, int entityId, Archetype archetype, int[] leafComponentIds)
    {
        var (_, row) = world.GetEntity(entityId);
        var cols = new List<Column>(leafComponentIds.Length);

        // Unlike the full-row builders, there is no '@' check here; callers are expected to pass
        // only primitive leaf IDs. Leaves with no dense column in this archetype are dropped, so
        // the row can have fewer columns than leafComponentIds.Length.
        foreach (var leafId in leafComponentIds)
        {
            var col = archetype.GetColumnUntyped(leafId);
            if (col is null) continue;

            var uri = world.Components.GetName(leafId);
            var xsdRange = GetColumnXsdRange(world, archetype, leafId);
            cols.Add(RowSetWriter.SingleCell(uri, col, row, xsdRange));
        }

        return new CompoundRowSet(1, cols.ToArray());
    }

    /// <summary>
    /// Compound row from a per-path snapshot (composite slot mutation).
    /// Returns a null-mask so the receiving buffer can distinguish "clear" from "no data".
    /// </summary>
    public static MaskedRows CompoundRowFromSnapshot(
        World world, Archetype archetype,
        int[] leafComponentIds,
        IReadOnlyDictionary<int, object?> snapshot)
    {
        var cols = new List<Column>(leafComponentIds.Length);
        var present = new List<bool>(leafComponentIds.Length);

        foreach (var leafId in leafComponentIds)
        {
            var col = archetype.GetColumnUntyped(leafId);
            if (col is null) continue;
            var uri = world.Components.GetName(leafId);
            var xsdRange = GetColumnXsdRange(world, archetype, leafId);
            var isPresent = snapshot.TryGetValue(leafId, out var val);
            // With no snapshot entry the cell is built from null and masked false; a snapshot
            // entry whose value is null is masked true, which tells receivers to clear the value.
            cols.Add(RowSetWriter.SingleCellFromValue(uri, isPresent ? val : null, xsdRange));
            present.Add(isPresent);
        }

        return new MaskedRows(new CompoundRowSet(1, cols.ToArray()), present.ToArray());
    }

    /// <summary>
    /// Full compound row: all leaf cells are present, but leaves whose component IDs
    /// are in <paramref name="snapshot"/> use those typed values instead of querying
    /// the store (which is behind by the un-flushed delta). Non-snapshot leaves use
    /// store state. This is the correct row for BroadcastTyped(hydrate) after a
    /// composite slot mutation.
    /// </summary>
    public static CompoundRowSet FullRowWithCompoundSnapshotOverride(
        World world, int entityId, Archetype archetype,
        int[] leafComponentIds,
        IReadOnlyDictionary<int, object?> snapshot)
    {
        var (_, row) = world.GetEntity(entityId);
        var leafSet = new HashSet<int>(leafComponentIds);
        var ids = archetype.ComponentIds;
        var columns = new List<Column>(ids.Length);

        for (var i = 0; i < ids.Length; i++)
        {
            var compId = ids[i];
            var col = archetype.GetColumnUntyped(compId);
            if (col is null) continue;
            var uri = world.Components.GetName(compId);
            if (uri.StartsWith('@')) continue;
            var xsdRange = GetColumnXsdRange(world, archetype, compId);

            // A leaf listed in leafComponentIds but missing from the snapshot falls back to the
            // store value, so every column of this row carries data; only snapshot leaves are
            // overridden.
            columns.Add(leafSet.Contains(compId) && snapshot.TryGetValue(compId, out var snapVal)
                ? RowSetWriter.SingleCellFromValue(uri, snapVal, xsdRange)
                : RowSetWriter.SingleCell(uri, col, row, xsdRange));
        }

        return new CompoundRowSet(1, columns.ToArray());
    }

    /// <summary>
    /// Delta row from a per-path snapshot. The changed leaves carry typed values;
    /// non-leaf and non-changed columns are masked as null.
    /// </summary>
    public static MaskedRows DeltaRowFromCompoundSnapshot(
        World world, int entityId, Archetype archetype,
        int[] leafComponentIds,
        IReadOnlyDictionary<int, object?> snapshot)
    {
        var (_, row) = world.GetEntity(entityId);
        var leafSet = new HashSet<int>(leafComponentIds);
        var ids = archetype.ComponentIds;
        var columns = new List<Column>(ids.Length);
        var present = new List<bool>(ids.Length);

        for (var i = 0; i < ids.Length; i++)
        {
            var compId = ids[i];
            var col = archetype.GetColumnUntyped(compId);
            if (col is null) continue;
            var uri = world.Components.GetName(compId);
            if (uri.StartsWith('@')) continue;
            var xsdRange = GetColumnXsdRange(world, archetype, compId);

            // A leaf missing from the snapshot is sent as a null cell with a false mask entry, so
            // receivers keep their current value instead of clearing it.
            if (leafSet.Contains(compId))
            {
                // Leaf column of the mutated composite — include only if in snapshot
                var isPresent = snapshot.TryGetValue(compId, out var val);
                columns.Add(RowSetWriter.SingleCellFromValue(uri, isPresent ? val : null, xsdRange));
                present.Add(isPresent);
            }
            else
            {
                // Not a leaf of the mutated slot — always null in delta
                columns.Add(RowSetWriter.SingleNullCell(uri, col, row, xsdRange));
                present.Add(false);
            }
        }

        return new MaskedRows(new CompoundRowSet(1, columns.ToArray()), present.ToArray());
    }

    /// <summary>
    /// Compound row from store state where only the leaves in
    /// <paramref name="leafComponentIds"/> have data — used when the mutation
    /// is to a leaf component of a composite (delta case).
    /// </summary>
    public static MaskedRows DeltaRowFromCompound(
        World world, int entityId, Archetype archetype,
        int[] leafComponentIds)
    {
        var (_, row) = world.GetEntity(entityId);
        var leafSet = new HashSet<int>(leafComponentIds);
        var ids = archetype.ComponentIds;
        var columns = new List<Column>(ids.Length);
        var present = new List<bool>(ids.Length);

        for (var i = 0; i < ids.Length; i++)
        {
            var compId = ids[i];
            var col = archetype.GetColumnUntyped(compId);
            if (col is null) continue;
            var uri = world.Components.GetName(compId);
            if (uri.StartsWith('@')) continue;
            var xsdRange = GetColumnXsdRange(world, archetype, compId);
            // Every component in leafSet is read from the store and marked present, whether or not
            // it actually changed.
            var isLeaf = leafSet.Contains(compId);
            columns.Add(isLeaf
                ? RowSetWriter.SingleCell(uri, col, row, xsdRange)
                : RowSetWriter.SingleNullCell(uri, col, row, xsdRange));
            present.Add(isLeaf);
        }

        return new MaskedRows(new CompoundRowSet(1, columns.ToArray()), present.ToArray());
    }

    /// <summary>
    /// Build a RowSet of <paramref name="rowIndices"/>.Length rows, one row per selected
    /// entity in the archetype. Used for full-root syncs (hub join, refresh) where we
    /// want to deliver every matching entity in a single round-trip.
    ///
    /// Each leaf column is one <see cref="IColumn"/>; MultiRow reads only the selected
    /// rows from the per-leaf storage.
    /// </summary>
    public static CompoundRowSet CompoundRowsMulti(
        World world, Archetype archetype,
        int[] leafComponentIds, int[] rowIndices)
    {
        var cols = new List<Column>(leafComponentIds.Length);
        foreach (var leafId in leafComponentIds)
        {
            var col = archetype.GetColumnUntyped(leafId);
            if (col is null) continue;
            var uri = world.Components.GetName(leafId);
            var xsdRange = GetColumnXsdRange(world, archetype, leafId);
            // Each column holds only the selected rows in rowIndices order, so row k of the result
            // is entity rowIndices[k] in every column.
            cols.Add(RowSetWriter.MultiRow(uri, col, rowIndices, xsdRange));
        }
        // The row count comes from rowIndices.Length even when no leaf has a column, so an empty
        // rowIndices gives a zero-row set.
        return new CompoundRowSet(rowIndices.Length, cols.ToArray());
    }

    /// <summary>
    /// Compound row with all leaf cells null — used for hydration when the mutated
    /// component is not in this archetype (fall-in case). Includes a null-mask (all false)
    /// so observers can call ingest without special-casing fall-in.
    /// </summary>
    public static MaskedRows CompoundRowAllNulls(
        World world, Archetype archetype, int[] leafComponentIds)
    {
        var cols = new List<Column>(leafComponentIds.Length);
        foreach (var leafId in leafComponentIds)
        {
            var col = archetype.GetColumnUntyped(leafId);
            if (col is null) continue;
            var uri = world.Components.GetName(leafId);
            var xsdRange = GetColumnXsdRange(world, archetype, leafId);
            cols.Add(RowSetWriter.SingleNullCell(uri, col, xsdRange));
        }
        // The mask is sized by cols.Count rather than leafComponentIds.Length, so leaves without a
        // dense column never leave a mask entry with no matching column.
        return new MaskedRows(new CompoundRowSet(1, cols.ToArray()), new bool[cols.Count]);
    }

    /// <summary>
    /// Resolve the flat list of primitive component IDs that a composite
    /// should emit, in descriptor-member order. Nested-composite members
    /// contribute their own flattened leaf component IDs.
    /// </summary>
    public static int[] FlattenCompositeLeaves(World world,
        CompositeEntityBinding binding)
    {
        var leaves = new List<int>(binding.MemberToComponentId.Count);
        foreach (var field in binding.Descriptor.Fields)
        {
            // Fields that have no component mapping emit nothing, so the result can be shorter
            // than Descriptor.Fields, and it is empty when no field maps.
            if (!binding.MemberToComponentId.TryGetValue(field.Name, out var leafCompId)) continue;
            // A member that is itself a composite is replaced by its own leaves in
            // LeafPathToCompId value order, so one field can add several IDs; the outer result
            // keeps descriptor-field order.
            if (world.TryGetCompoundPropertyBinding(leafCompId, out var nested) && nested is not null)
            {
                // Sub-composite: use its flattened primitives
                leaves.AddRange(nested.LeafPathToCompId.Values);
                continue;
            }
            leaves.Add(leafCompId);
        }
        return leaves.ToArray();
    }

    /// <summary>Resolve instance URI for an entity. Falls back to a placeholder if not minted.</summary>
    public static string ResolveInstanceUri(World world, int entityId)
    {
        // Entities without a minted URI get an "_unknown_:" name with the numeric ID, so the
        // result is never null.
        return world.TryGetUri(entityId, out var uri) && uri is not null
            ? uri
            : $"_unknown_:{entityId}";
    }

    /// <summary>
    /// Canonical XsdRange for a column slot, read from the World-level
    /// ComponentId → XsdRange catalog. No IColumn scan at broadcast time —
    /// the catalog is authoritative because components are locked in
    /// ApplySchema before any entity can be minted.
    /// </summary>
    internal static string? GetColumnXsdRange(World world, Archetype archetype, int componentId)
    {
        // The range is looked up per component at call time and may be null when none is declared;
        // the cell is then built without a range.
        return world.TryGetColumnXsdRange(archetype, componentId);
    }

    /// <summary>
    /// A CompoundRowSet paired with a per-column presence mask for safe ingest.
    /// <see cref="Present"/>[i] = false means the cell was null — downstream
    /// observer ingest should SKIP writing that column rather than calling
    /// NullableGet on undefined uninitialised storage.
    /// </summary>
    internal readonly record struct MaskedRows(CompoundRowSet Rows, bool[] Present);
}
