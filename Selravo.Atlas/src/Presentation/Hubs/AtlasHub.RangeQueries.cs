/*
 * Streams range queries over a tick window for one property of one instance, a whole instance, one
 * property across every instance of a type, or a whole type, each result arriving as a
 * ValueRowSetDto. Every public hub method resolves its target inside the pinned branch and domain,
 * throws a HubException when resolution returns null, creates a retrieval service bound to the
 * resolved world and its function registry, and hands off to a streaming helper. Whole-instance
 * and whole-type queries first split the archetype into series and constant units so that each
 * slice can be aligned into compound rows. The batch builders instead read current column rows
 * directly and can attach per-instance watermarks taken from the bus diagnostics.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;
using Selravo.Starter.Services.Atlas;

namespace Selravo.Atlas.Presentation.Hubs;

public sealed partial class AtlasHub : Hub
{
    // -----------------------------------------------------------------------
    // Initial-batch builder
    // -----------------------------------------------------------------------

    private ValueRowSetDto BuildTypeInitialBatch(World world, Archetype archetype, List<int> entityIds, bool includeWatermarks)
    {
        // Builds one row set from the current rows of every usable archetype column for the given
        // entities; rowIndices[j] is the storage row of entityIds[j], so every column and the
        // instances array share the caller's entity order.
        var archetypeColIds = archetype.ComponentIds;
        var rowIndices      = new int[entityIds.Count];
        for (int j = 0; j < entityIds.Count; j++)
            rowIndices[j] = world.GetLocation(entityIds[j]).Row;

        var cols    = new List<Column>(archetypeColIds.Length);
        var compIds = new List<int>(archetypeColIds.Length);
        for (int c = 0; c < archetypeColIds.Length; c++)
        {
            var compId = archetypeColIds[c];
            var col    = archetype.GetColumnUntyped(compId);
            // Components whose column comes back null are skipped and never reach compIds, so
            // watermarks only consider the columns that were actually emitted.
            if (col is null) continue;
            var title = world.Components.GetName(compId);
            // Components whose name starts with '@' are left out of the output and, because
            // compIds is not updated, out of the watermark minimum too.
            if (title.StartsWith('@')) continue;
            var xsdRange = RowSetBuilder.GetColumnXsdRange(world, archetype, compId);
            cols.Add(RowSetWriter.MultiRow(title, col, rowIndices, xsdRange));
            compIds.Add(compId);
        }

        var instances = new string[entityIds.Count];
        // When watermarks are not requested the array stays null and is passed into the DTO as
        // null.
        var initWms   = includeWatermarks ? new long[entityIds.Count] : null;
        for (int j = 0; j < entityIds.Count; j++)
        {
            instances[j] = RowSetBuilder.ResolveInstanceUri(world, entityIds[j]);
            if (initWms is not null)
                initWms[j] = MinWatermarkAcrossComponents(entityIds[j], compIds);
        }
        // The row count is the entity count, and the batch is stamped with the current UTC ticks.
        return new ValueRowSetDto(instances, new CompoundRowSet(entityIds.Count, cols.ToArray()), initWms, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Returns the oldest LastWatermarkT across the listed components, for example 300 when two
    /// components report 500 and 300. With an empty list the long.MaxValue start value survives and
    /// the result is long.MinValue.
    /// </summary>
    private long MinWatermarkAcrossComponents(int entityId, List<int> componentIds)
    {
        long worst = long.MaxValue;
        foreach (var compId in componentIds)
        {
            var diag = _bus.GetDiagnostics(entityId, compId);
            if (diag.LastWatermarkT < worst) worst = diag.LastWatermarkT;
        }
        return worst == long.MaxValue ? long.MinValue : worst;
    }

    private ValueRowSetDto BuildBatchedRowSet(
        string propertyUri,
        World world,
        Archetype archetype,
        int componentId,
        List<int> entityIds,
        bool includeWatermarks)
    {
        // The null-forgiving operator assumes the archetype holds a column for componentId; the
        // row set has exactly one column, titled with the property URI.
        var col = archetype.GetColumnUntyped(componentId)!;
        var rows = new int[entityIds.Count];
        for (int i = 0; i < entityIds.Count; i++)
            rows[i] = world.GetLocation(entityIds[i]).Row;

        var xsdRange = RowSetBuilder.GetColumnXsdRange(world, archetype, componentId);
        var column = RowSetWriter.MultiRow(propertyUri, col, rows, xsdRange);
        var instances = new string[entityIds.Count];
        var instanceWatermarks = includeWatermarks ? new long[entityIds.Count] : null;
        for (int i = 0; i < entityIds.Count; i++)
        {
            instances[i] = RowSetBuilder.ResolveInstanceUri(world, entityIds[i]);
            // Each instance's watermark is that single component's LastWatermarkT, so no minimum
            // is taken here.
            if (instanceWatermarks is not null)
                instanceWatermarks[i] = _bus.GetDiagnostics(entityIds[i], componentId).LastWatermarkT;
        }

        return new ValueRowSetDto(instances, new CompoundRowSet(entityIds.Count, new[] { column }), instanceWatermarks, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Same minimum as MinWatermarkAcrossComponents, but over every non-null column of the
    /// archetype, without the '@' name filter. An archetype with no usable columns yields
    /// long.MinValue.
    /// </summary>
    private long MinWatermarkAcrossArchetype(World world, int entityId, Archetype archetype)
    {
        long worst = long.MaxValue;
        var archetypeColIds = archetype.ComponentIds;
        for (int c = 0; c < archetypeColIds.Length; c++)
        {
            var compId = archetypeColIds[c];
            var col = archetype.GetColumnUntyped(compId);
            if (col is null) continue;
            var diag = _bus.GetDiagnostics(entityId, compId);
            if (diag.LastWatermarkT < worst) worst = diag.LastWatermarkT;
        }
        return worst == long.MaxValue ? long.MinValue : worst;
    }

    // -----------------------------------------------------------------------
    // GetRangeInstanceProperty
    // -----------------------------------------------------------------------

    public async IAsyncEnumerable<ValueRowSetDto> GetRangeInstanceProperty(
        string instanceUri,
        string propertyUri,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Resolution is scoped to the branch and domain pinned for this connection, and the
        // HubException message echoes all inputs.
        var (branch, domain) = Pinned();
        var resolution = _resolver.ResolveInstanceProperty(branch, domain, instanceUri, propertyUri)
            ?? throw new HubException($"Could not resolve ({branch}/{domain}, {instanceUri}, {propertyUri}).");
        var entityId    = resolution.EntityId;
        var componentId = resolution.ComponentId;
        var world       = resolution.Cached.World;

        // The service must come from the same cached world the resolution used, so that entity and
        // component ids stay valid for the reads.
        var svc = _retrievalFactory.Create(world, resolution.Cached.FunctionRegistry);

        await foreach (var dto in
            StreamRange(svc, world, entityId, componentId, propertyUri, fromTicks, toTicks, ct))
        {
            yield return dto;
        }
    }

    // -----------------------------------------------------------------------
    // GetRangeInstance
    // -----------------------------------------------------------------------

    public async IAsyncEnumerable<ValueRowSetDto> GetRangeInstance(
        string instanceUri,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var (branch, domain) = Pinned();
        var resolution = _resolver.ResolveInstance(branch, domain, instanceUri)
            ?? throw new HubException($"Could not resolve ({branch}/{domain}, {instanceUri}).");
        var archetype  = resolution.Archetype;
        var entityId   = resolution.EntityId;
        var world      = resolution.Cached.World;

        var svc = _retrievalFactory.Create(world, resolution.Cached.FunctionRegistry);

        // The archetype's components are split into time-series units, which drive row anchoring,
        // and constant units, which are looked up at each anchor.
        var (series, constants) = InstanceProjection.EnumerateUnits(world, archetype);

        await foreach (var dto in
            StreamInstanceAligned(svc, entityId, series, constants, fromTicks, toTicks, ct))
        {
            yield return dto;
        }
    }

    // -----------------------------------------------------------------------
    // GetRangeTypeProperty
    // -----------------------------------------------------------------------

    public async IAsyncEnumerable<ValueRowSetDto> GetRangeTypeProperty(
        string typeUri,
        string propertyUri,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var (branch, domain) = Pinned();
        // The property must be declared on the type; otherwise the type property does not resolve
        // and no data is read.
        var resolution = _resolver.ResolveTypeProperty(branch, domain, typeUri, propertyUri)
            ?? throw new HubException($"Could not resolve ({branch}/{domain}, {typeUri}, {propertyUri}).");
        // Only the world, archetype and component are needed here, because every entity of the
        // archetype is read rather than one resolved instance.
        var world       = resolution.Cached.World;
        var archetype   = resolution.Archetype;
        var componentId = resolution.ComponentId;

        var svc = _retrievalFactory.Create(world, resolution.Cached.FunctionRegistry);

        await foreach (var dto in
            StreamRangeMulti(svc, world, EntitiesOfArchetype(world, archetype.Id), componentId, propertyUri, fromTicks, toTicks, ct))
        {
            yield return dto;
        }
    }

    // -----------------------------------------------------------------------
    // GetRangeType
    // -----------------------------------------------------------------------

    public async IAsyncEnumerable<ValueRowSetDto> GetRangeType(
        string typeUri,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var (branch, domain) = Pinned();
        var resolution = _resolver.ResolveType(branch, domain, typeUri)
            ?? throw new HubException($"Could not resolve ({branch}/{domain}, {typeUri}).");
        var world     = resolution.Cached.World;
        var archetype = resolution.Archetype;

        var svc = _retrievalFactory.Create(world, resolution.Cached.FunctionRegistry);

        var (series, constants) = InstanceProjection.EnumerateUnits(world, archetype);

        // Membership is taken once at call time, so entities added to the archetype while
        // streaming are not included.
        var entityIds = EntitiesOfArchetype(world, archetype.Id);

        await foreach (var dto in
            StreamTypeAligned(svc, world, entityIds, series, constants, fromTicks, toTicks, ct))
        {
            yield return dto;
        }
    }

    // -----------------------------------------------------------------------
    // Shared helpers
    // -----------------------------------------------------------------------

    private static List<int> EntitiesOfArchetype(World world, int archetypeId)
    {
        // Linear scan over entity ids 0 to EntityCount - 1, giving ascending ids; an archetype
        // with no entities yields an empty list.
        var result = new List<int>();
        for (int e = 0; e < world.EntityCount; e++)
            if (world.GetArchetypeId(e) == archetypeId) result.Add(e);
        return result;
    }

    // -----------------------------------------------------------------------
    // Stream helpers
    // -----------------------------------------------------------------------

    private async IAsyncEnumerable<ValueRowSetDto> StreamRange(
        IPropertyRetrievalService svc,
        World world,
        int entityId,
        int componentId,
        string propertyUri,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Sliced along the property's time axis, each slice one row set.
        await foreach (var dto in StreamEntityRange(svc, world, entityId, componentId, propertyUri, fromTicks, toTicks, ct))
            yield return dto;
    }

    /// <summary>
    /// Multi-entity counterpart of StreamRange for one component; it forwards cancellation and
    /// yields each DTO unchanged.
    /// </summary>
    private async IAsyncEnumerable<ValueRowSetDto> StreamRangeMulti(
        IPropertyRetrievalService svc,
        World world,
        IReadOnlyList<int> entityIds,
        int componentId,
        string propertyUri,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var dto in StreamEntitiesRange(svc, world, entityIds, componentId, propertyUri, fromTicks, toTicks, ct))
            yield return dto;
    }

    // -----------------------------------------------------------------------
    // Aligned subgraph stream helpers
    // -----------------------------------------------------------------------

    /// <summary>
    /// Aligns one entity's series readings for the slice window with its constant
    /// values into one compound sequence via the point normaliser.
    /// </summary>
    private static async ValueTask<IReadOnlyList<Selravo.Atlas.QueryEngine.Pushdown.PointNormalizer.AlignedRow>?>
        AlignEntitySliceAsync(
            IPropertyRetrievalService svc,
            int entityId,
            IReadOnlyList<InstanceProjection.SeriesUnit> series,
            IReadOnlyList<InstanceProjection.ConstantUnit> constants,
            long segStart,
            long segUpper,
            bool finalSlice,
            CancellationToken ct)
    {
        // Every series unit is read over the slice window and marked as contributing to the
        // anchor, while constants are deferred as delegates that resolve the value at whatever
        // anchor the normaliser picks.
        var inputs = new List<Selravo.Atlas.QueryEngine.Pushdown.PointNormalizer.AlignerInput>(series.Count + constants.Count);
        foreach (var u in series)
        {
            // Series reads run one after another, and a unit without an axis field falls back to
            // AtomicAxisFallback.
            var r = await svc.ResolveRangeAsync(
                entityId, u.ParentCompId, WindowRequest(u.AxisField ?? AtomicAxisFallback, segStart, segUpper, finalSlice), ct);
            inputs.Add(new Selravo.Atlas.QueryEngine.Pushdown.PointNormalizer.SeriesInput(u.ParentUri, r, ContributesToAnchor: true));
        }
        foreach (var u in constants)
        {
            // The component id is copied into a local so each lambda captures its own unit's id
            // rather than a shared variable.
            var cid = u.CompId;
            inputs.Add(new Selravo.Atlas.QueryEngine.Pushdown.PointNormalizer.ConstantInput(u.Uri, (a, token) => svc.ResolveAtAsync(entityId, cid, a, token)));
        }
        // The result is nullable, so callers must handle a null alignment as well as an empty one.
        return await Selravo.Atlas.QueryEngine.Pushdown.PointNormalizer.AlignAsync(inputs, ct);
    }

    /// <summary>
    /// Single-entity path of the aligned projection; it forwards the series and constant units and
    /// cancellation unchanged.
    /// </summary>
    private static async IAsyncEnumerable<ValueRowSetDto> StreamInstanceAligned(
        IPropertyRetrievalService svc,
        int entityId,
        IReadOnlyList<InstanceProjection.SeriesUnit> series,
        IReadOnlyList<InstanceProjection.ConstantUnit> constants,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // One entity's aligned rows, slice by slice.
        await foreach (var dto in StreamEntitySlicesAsync(svc, entityId, series, constants, fromTicks, toTicks, ct))
            yield return dto;
    }

    /// <summary>
    /// Type-wide counterpart of StreamInstanceAligned; the world is passed on with the entity ids,
    /// which the single-instance path does not need.
    /// </summary>
    private static async IAsyncEnumerable<ValueRowSetDto> StreamTypeAligned(
        IPropertyRetrievalService svc,
        World world,
        IReadOnlyList<int> entityIds,
        IReadOnlyList<InstanceProjection.SeriesUnit> series,
        IReadOnlyList<InstanceProjection.ConstantUnit> constants,
        long fromTicks,
        long toTicks,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Each DTO from the row aligner is yielded as is.
        await foreach (var dto in StreamAlignedRowsAsync(svc, world, entityIds, series, constants, fromTicks, toTicks, ct))
            yield return dto;
    }

    /// <summary>
    /// Builds a pushdown filter on one axis field referenced by name, so the retrieval layer can
    /// restrict the read before returning points.
    /// </summary>
    private static Selravo.Atlas.Shared.Pushdown.PushdownRequest WindowRequest(
        string axisField, long lower, long upper, bool finalSlice)
    {
        // Windows are [lower, upper), closed at upper on the final slice.
        var axisExpr = new Selravo.Atlas.Shared.Pushdown.FieldRefExpr(new[] { axisField });
        // For example, lower 100 and upper 200 give 100 <= t < 200 on an inner slice and 100 <= t
        // <= 200 on the final one, so a point lying exactly on the end of the requested range is
        // still read once and adjacent slices never both include a shared boundary.
        var predicate = new Selravo.Atlas.Shared.Pushdown.AndPredicate(new[]
        {
            (Selravo.Atlas.Shared.Pushdown.PushdownPredicate)new Selravo.Atlas.Shared.Pushdown.ComparePredicate(
                Selravo.Atlas.Shared.Pushdown.PushdownCompareOp.Gte,
                axisExpr,
                new Selravo.Atlas.Shared.Pushdown.DateTimeLiteralExpr(lower)),
            new Selravo.Atlas.Shared.Pushdown.ComparePredicate(
                finalSlice
                    ? Selravo.Atlas.Shared.Pushdown.PushdownCompareOp.Lte
                    : Selravo.Atlas.Shared.Pushdown.PushdownCompareOp.Lt,
                axisExpr,
                new Selravo.Atlas.Shared.Pushdown.DateTimeLiteralExpr(upper)),
        });
        // No sort keys are given and the two remaining arguments are null, so only the window
        // predicate constrains the read.
        return new Selravo.Atlas.Shared.Pushdown.PushdownRequest(
            predicate,
            Array.Empty<Selravo.Atlas.Shared.Pushdown.PushdownSortKey>(),
            null,
            null);
    }
}
