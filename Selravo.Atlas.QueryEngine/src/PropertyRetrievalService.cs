using System.Runtime.CompilerServices;

using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Atlas.Shared.Subscriptions;
using ExecutionContext = Selravo.Atlas.QueryEngine.Execution.ExecutionContext;

namespace Selravo.Atlas.QueryEngine;

/// <summary>
/// The core object in the query engine. Operates on the in-memory <see cref="World"/>
/// plus an <see cref="IExternalDataStore"/> for descriptor-backed bindings.
///
/// In the current state, provides:
/// - <see cref="TemporalEdgeStore.GetActive"/>-driven resolution
/// - column reads for local bindings
/// - static / null / scalar-bound / compound-bound materialisation
/// - compound field projection and typed scalar coercion
/// </summary>
public class PropertyRetrievalService : IPropertyRetrievalService
{
    private readonly World _world;
    private readonly IExternalDataStore _store;
    private readonly IFunctionRegistry _functionRegistry;
    private readonly IPropertyChangeBus? _bus;
    private const int MaxReferenceDepth = 64;
    private const string ConstantAxisField = "Timestamp";
    private const string ConstantValueField = "Value";
    private const string ConstantScalarCompoundUri = "urn:atlas:synthetic:constant-scalar";

    public PropertyRetrievalService(World world, IExternalDataStore? store = null, IFunctionRegistry? functionRegistry = null, IPropertyChangeBus? bus = null)
    {
        _world = world;
        _store = store ?? NullExternalDataStore.Instance;
        _functionRegistry = functionRegistry ?? new FunctionRegistry();
        _bus = bus;
    }

    public ValueTask<object?> ResolveAtAsync(int entityId, int componentId, long timestamp, CancellationToken ct = default, ExecutionContext? executionContext = null)
        => ResolveAtAsync(entityId, componentId, timestamp, ct, executionContext, 0);

    private async ValueTask<object?> ResolveAtAsync(int entityId, int componentId, long timestamp, CancellationToken ct, ExecutionContext? executionContext, int referenceDepth)
    {
        var propName = _world.Components.GetName(componentId);
        var relTypeUri = $"urn:atlas:vocab:hasStrategy:{propName}";

        if (!_world.HasRelType(relTypeUri))
        {
            return await ResolveUnsourcedAsync(entityId, componentId, timestamp, ct, executionContext, referenceDepth);
        }

        int relTypeId = _world.GetRelTypeId(relTypeUri);

        var activeEdge = _world.TemporalEdges.GetActive(entityId, relTypeId, timestamp);
        if (!activeEdge.HasValue)
        {
            return await ResolveUnsourcedAsync(entityId, componentId, timestamp, ct, executionContext, referenceDepth);
        }

        var edge = activeEdge.Value;
        var (strategyArchetype, strategyRow) = _world.GetEntity(edge.TargetId);

        return strategyArchetype.Name switch
        {
            "urn:atlas:vocab:StaticStrategyNode"
                => ResolveStatic(entityId, strategyArchetype, strategyRow, componentId),

            "urn:atlas:vocab:BoundStrategyNode"
                => CoerceForPublic(await ResolveBoundAsync(entityId, componentId, timestamp, executionContext), entityId, componentId),

            "urn:atlas:vocab:CalculatedStrategyNode"
                => await ResolveCalculatedWithMaterialisedShortCircuitAsync(entityId, componentId, strategyArchetype, strategyRow, timestamp, ct, executionContext),

            "urn:atlas:vocab:CompositeStrategyNode"
                => await ResolveCompositeAtAsync(entityId, componentId, timestamp, ct, executionContext),

            // TS-2.1 §3.1 — delegate to the referenced entity + property using
            // the original query timestamp. One temporal hop is intentional;
            // no cross-instant recomputation.
            "urn:atlas:vocab:ReferenceStrategyNode"
                => await ResolveReferenceAtAsync(strategyArchetype, strategyRow, timestamp, ct, executionContext, referenceDepth),

            // Conformance Registry §9.2 — explicit "no value" sentinel.
            "urn:atlas:vocab:NullStrategyNode" => null,

            _ => ReadFromColumn(entityId, componentId),
        };
    }

    private async ValueTask<object?> ResolveUnsourcedAsync(int entityId, int componentId, long timestamp, CancellationToken ct, ExecutionContext? executionContext, int referenceDepth)
    {
        // A property with no strategy edge is either a plain column or a member of a composite;
        // members are read by resolving the parent and projecting the named field.
        if (!_world.TryGetCompositeMemberParent(componentId, out int parentId, out string? memberName))
        {
            return ReadFromColumn(entityId, componentId);
        }

        // The reference depth is passed through unchanged, since this is a projection rather than
        // a reference hop.
        var parentValue = await ResolveAtAsync(entityId, parentId, timestamp, ct, executionContext, referenceDepth);
        return parentValue is CompoundValue compound
            ? compound.GetField(memberName!)
            : null;
    }

    private async ValueTask<RangeRetrievalResult> ResolveUnsourcedRangeAsync(int entityId, int componentId, PushdownRequest request, CancellationToken ct, int referenceDepth)
    {
        var ownerArch = _world.GetEntityArchetype(entityId);
        if (!_world.TryGetCompoundPropertyBinding(ownerArch, componentId, out var binding) || binding is null
            || !_world.TryGetCompositeMemberParent(componentId, out int parentId, out string? memberName))
        {
            return EmptyRange();
        }

        // The parent is read with an empty request because the member predicate refers to member
        // fields; the original request is handed back as the residual instead.
        var parentResult = await ResolveRangeAsync(entityId, parentId, PushdownRequest.Empty, ct, referenceDepth);
        if (parentResult.Values.Count == 0)
        {
            return EmptyRange();
        }

        var memberValues = new List<CompoundValue>(parentResult.Values.Count);
        foreach (var parent in parentResult.Values)
        {
            // Parents whose member field is missing or not itself a compound are dropped rather
            // than producing null rows.
            if (parent.GetField(memberName!) is CompoundValue value)
            {
                memberValues.Add(value);
            }
        }

        if (memberValues.Count == 0)
        {
            return EmptyRange();
        }

        // Nothing was pushed down here, so a non-empty request goes back in full for the evaluator
        // to apply.
        var residual = request.IsEmpty
            ? PushdownResidual.Empty
            : new PushdownResidual(request.Predicate, request.SortKeys, request.Limit, request.Skip);
        return new RangeRetrievalResult(memberValues, residual, binding.Descriptor.TimeAxisFieldName);
    }

    private async ValueTask<object?> ResolveReferenceAtAsync(
        Archetype strategyArchetype, int strategyRow, long timestamp,
        CancellationToken ct, ExecutionContext? executionContext, int referenceDepth)
    {
        // Both point and range reference walks stop after 64 hops, so a cycle of reference
        // strategies throws instead of recursing without end.
        if (referenceDepth >= MaxReferenceDepth)
        {
            throw new InvalidOperationException(
                $"ReferenceStrategy chain exceeded {MaxReferenceDepth} hops — likely a reference cycle.");
        }

        // Any missing column, empty URI, unknown entity or unknown property ends the walk with
        // null (or an empty range) rather than an error.
        if (!TryResolveReferenceTarget(strategyArchetype, strategyRow, out int targetEntityId, out int targetComponentId))
        {
            return null;
        }

        // Each hop adds one to the depth and keeps the original query timestamp; the target is
        // resolved at the same instant rather than at any time of its own.
        return await ResolveAtAsync(targetEntityId, targetComponentId, timestamp, ct, executionContext, referenceDepth + 1);
    }

    private bool TryResolveReferenceTarget(
        Archetype strategyArchetype, int strategyRow,
        out int targetEntityId, out int targetComponentId)
    {
        // The outs are set to -1 first so every false return leaves them defined.
        targetEntityId = -1;
        targetComponentId = -1;

        if (!_world.Components.TryGetId("@strategy:refInstanceUri", out int refInstCol) ||
            !_world.Components.TryGetId("@strategy:refPropertyUri", out int refPropCol))
        {
            return false;
        }

        string? refInstanceUri = strategyArchetype.GetColumnUntyped(refInstCol)?.GetBoxed(strategyRow) as string;
        string? refPropertyUri = strategyArchetype.GetColumnUntyped(refPropCol)?.GetBoxed(strategyRow) as string;
        if (string.IsNullOrEmpty(refInstanceUri) || string.IsNullOrEmpty(refPropertyUri))
        {
            return false;
        }

        if (!_world.UriToEntityIndex.TryGetValue(refInstanceUri, out targetEntityId))
        {
            return false;
        }

        if (!_world.Components.TryGetId(refPropertyUri, out targetComponentId))
        {
            return false;
        }

        return true;
    }

    private async ValueTask<object?> ResolveCompositeAtAsync(
        int entityId,
        int componentId,
        long timestamp,
        CancellationToken ct,
        ExecutionContext? executionContext)
    {
        if (!_world.TryGetCompositeEntityBinding(componentId, out var binding) || binding is null)
        {
            return null;
        }

        // A context built here is given no parameters and no cancellation token; the token
        // passed in is still used for each member read.
        var ctx = executionContext ?? new ExecutionContext(_world, parameters: null, ct: default, this);
        var descriptor = binding.Descriptor;
        var values = new object?[descriptor.Fields.Length];
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            var field = descriptor.Fields[i];
            // Descriptor fields with no mapped member stay null in the compound.
            if (!binding.MemberToComponentId.TryGetValue(field.Name, out int memberComponentId))
            {
                continue;
            }

            // Members are resolved one after another, each with its own strategy, at the same
            // timestamp. No depth is passed, so each member read starts a fresh reference-depth
            // count.
            var memberValue = await ResolveAtAsync(entityId, memberComponentId, timestamp, ct, ctx);
            values[i] = field.NestedCompound is null
                ? memberValue
                : NormalizeCompoundMember(memberValue, field.NestedCompound);
        }

        // CompoundValue.OrNull decides whether an all-empty set of members becomes null.
        return CompoundValue.OrNull(descriptor, values);
    }

    /// <summary>
    /// Accepts a dictionary keyed by field name, or an instance of the descriptor's generated CLR
    /// type read through its field getters; any other value is returned unchanged. Absent keys or
    /// getters become null fields.
    /// </summary>
    private static object? NormalizeCompoundMember(object? value, CompoundTypeDescriptor descriptor)
    {
        if (value is null or CompoundValue)
        {
            return value;
        }

        if (value is System.Collections.IDictionary dict)
        {
            var values = new object?[descriptor.Fields.Length];
            for (int i = 0; i < descriptor.Fields.Length; i++)
            {
                var name = descriptor.Fields[i].Name;
                values[i] = dict.Contains(name) ? dict[name] : null;
            }

            return new CompoundValue(descriptor, values);
        }

        if (descriptor.FieldGetters is not null
            && descriptor.GeneratedClrType is not null
            && descriptor.GeneratedClrType.IsInstanceOfType(value))
        {
            var values = new object?[descriptor.Fields.Length];
            for (int i = 0; i < descriptor.Fields.Length; i++)
            {
                var name = descriptor.Fields[i].Name;
                values[i] = descriptor.FieldGetters.TryGetValue(name, out var getter)
                    ? getter(value)
                    : null;
            }

            return new CompoundValue(descriptor, values);
        }

        return value;
    }

    private object? ReadFromColumn(int entityId, int componentId)
    {
        var (archetype, row) = _world.GetEntity(entityId);
        var raw = archetype.GetColumnUntyped(componentId)?.GetBoxed(row);
        var range = _world.TryGetScalarPropertyRange(archetype, componentId);
        return XsdCoercion.FromColumn(raw, range);
    }

    private object? ResolveStatic(
        int ownerEntityId,
        Archetype strategyArchetype,
        int strategyRow,
        int componentId)
    {
        if (!_world.Components.TryGetId("@strategy:value", out int valueColId))
        {
            return null;
        }

        var raw = strategyArchetype.GetColumnUntyped(valueColId)?.GetBoxed(strategyRow);
        var ownerArch = _world.GetEntityArchetype(ownerEntityId);
        var range = _world.TryGetScalarPropertyRange(ownerArch, componentId);
        // A scalar range means the property is scalar, so the stored literal is coerced to its
        // public type; otherwise it may be a compound literal to wrap.
        if (range is not null)
        {
            return XsdCoercion.ToPublic(raw, range);
        }

        return WrapCompoundLiteral(raw, ownerArch, componentId);
    }

    /// <summary>
    /// Null and existing compounds pass through; a raw literal becomes a portable compound only
    /// when the owner declares a compound type for the property.
    /// </summary>
    private object? WrapCompoundLiteral(object? raw, Archetype owner, int componentId)
    {
        if (raw is null or CompoundValue)
        {
            return raw;
        }

        var descriptor = _world.GetCompoundPropertyType(owner, componentId);
        return descriptor is not null
            ? Execution.CompoundValueMaterializer.ToPortableCompound(raw, descriptor)
            : raw;
    }

    private object? CoerceForPublic(object? value, int ownerEntityId, int componentId)
    {
        var ownerArch = _world.GetEntityArchetype(ownerEntityId);
        var range = _world.TryGetScalarPropertyRange(ownerArch, componentId);
        return XsdCoercion.FromColumn(value, range);
    }

    private async ValueTask<object?> ResolveBoundAsync(int entityId, int componentId, long timestamp, ExecutionContext? executionContext)
    {
        var ownerArch = _world.GetEntityArchetype(entityId);
        if (_world.TryGetCompoundPropertyBinding(ownerArch, componentId, out var binding) && binding is not null)
        {
            var ctx = executionContext ?? new ExecutionContext(_world, parameters: null, ct: default, this);
            return await MaterializeCompoundAsync(ctx, entityId, binding, timestamp);
        }
        return ReadFromColumn(entityId, componentId);
    }

    private static async ValueTask<object?> MaterializeCompoundAsync(
        ExecutionContext ctx, int entityId, CompoundPropertyBinding binding, long timestamp)
    {
        return await CompoundValueMaterializer.MaterializeAsync(ctx, entityId, binding, timestamp);
    }

    private async ValueTask<object?> ResolveCalculatedAsync(
        int entityId,
        Archetype strategyArchetype,
        int strategyRow,
        long timestamp,
        CancellationToken ct,
        ExecutionContext? executionContext)
    {
        // A fresh visited set per top-level call lets the calculated resolver detect cycles within
        // one resolution only.
        var visited = new HashSet<(int entityId, int componentId)>();
        var calculatedResolver = new CalculatedStrategyResolver(_world, _functionRegistry, this);
        return await calculatedResolver.ResolveAsync(entityId, strategyArchetype, strategyRow, timestamp, visited, ct, executionContext);
    }

    private async ValueTask<object?> ResolveCalculatedWithMaterialisedShortCircuitAsync(
        int entityId,
        int componentId,
        Archetype strategyArchetype,
        int strategyRow,
        long timestamp,
        CancellationToken ct,
        ExecutionContext? executionContext)
    {
        // Short circuit: when a change bus is present and the calculated scalar has already been
        // emitted at or before the asked timestamp, the stored column value is taken as current
        // and the calculation is skipped. Compound properties never take this path.
        if (_bus is not null && !_world.IsCompoundPropertyUri(componentId))
        {
            var (archetype, row) = _world.GetEntity(entityId);
            var column = archetype.GetColumnUntyped(componentId);
            if (column is not null)
            {
                var diagnostics = _bus.GetDiagnostics(entityId, componentId);
                // long.MinValue means nothing has been emitted yet, so the calculation must run.
                if (diagnostics.LastValueEmitT > long.MinValue && timestamp >= diagnostics.LastValueEmitT)
                {
                    return CoerceForPublic(column.GetBoxed(row), entityId, componentId);
                }
            }
        }

        object? value = await ResolveCalculatedAsync(entityId, strategyArchetype, strategyRow, timestamp, ct, executionContext);
        object? publicValue = CoerceForPublic(value, entityId, componentId);
        return WrapCompoundLiteral(publicValue, _world.GetEntityArchetype(entityId), componentId);
    }

    // ============================================================
    // TS-2.1 §5.4 — ResolveRangeAsync: one-pass range retrieval
    // ============================================================

    /// <summary>
    /// TS-9.3 §3.1 / §11.1: range-capable resolver entry point. Mirrors
    /// <see cref="ResolveAtAsync(int, int, long, CancellationToken, ExecutionContext?)"/>'s
    /// edge selection but resolves the selected strategy node over a
    /// range predicate rather than at a single <c>asOf</c>. When the
    /// window spans several strategy segments, the per-segment results
    /// are stitched together.
    ///
    /// Behaviour by strategy kind:
    /// <list type="bullet">
    ///   <item>BoundStrategy → delegates to <see cref="IExternalDataStore.GetRangeAsync"/>
    ///         so the adapter handles source-side pushdown.</item>
    ///   <item>StaticStrategy → returns a synthesised single-row "range"
    ///         pinned at the edge's own segment start, with no residual.</item>
    ///   <item>NullStrategy → returns an empty range.</item>
    ///   <item>CalculatedStrategy → delegates to the calculated range resolver.</item>
    ///   <item>CompositeStrategy → aligns the member values into compound rows.</item>
    ///   <item>ReferenceStrategy → resolves the referenced property over
    ///         the same request.</item>
    /// </list>
    /// </summary>
    public virtual ValueTask<RangeRetrievalResult> ResolveRangeAsync(
        int entityId, int componentId, PushdownRequest request, CancellationToken ct = default)
        => ResolveRangeAsync(entityId, componentId, request, ct, 0);

    private async ValueTask<RangeRetrievalResult> ResolveRangeAsync(
        int entityId, int componentId, PushdownRequest request, CancellationToken ct, int referenceDepth)
    {
        var propName = _world.Components.GetName(componentId);
        var relTypeUri = $"urn:atlas:vocab:hasStrategy:{propName}";
        if (!_world.HasRelType(relTypeUri))
        {
            return await ResolveUnsourcedRangeAsync(entityId, componentId, request, ct, referenceDepth);
        }
        int relTypeId = _world.GetRelTypeId(relTypeUri);

        // QE-compound-multivalue §4.2: prefer the type's declared time-axis field
        // when locating the [from, to] window. For non-compound scalar
        // properties, fall back to the constant axis.
        var compoundType = _world.GetCompoundPropertyType(_world.GetEntityArchetype(entityId), componentId);
        // A compound type with no declared time axis leaves axisField null, which skips the
        // windowed path entirely.
        var axisField = compoundType is null ? ConstantAxisField : compoundType.TimeAxisFieldName;
        long nowTicks = DateTime.UtcNow.Ticks;
        // Stitching is only possible when the predicate gives both window bounds on the axis
        // field; open or unrecognised predicates fall through to a single edge. nowTicks is passed
        // so bounds relative to now resolve against the same instant used below.
        if (axisField is not null && RangeSegmentation.TryGetWindowBounds(request.Predicate, axisField, nowTicks, out long fromTicks, out long toTicks))
        {
            var segments = _world.TemporalEdges.GetRange(entityId, relTypeId, fromTicks, toTicks)
                .OrderBy(e => e.ValidFrom)
                .ToList();
            // No edge overlaps the window, so the property is treated as having no strategy for
            // this read.
            if (segments.Count == 0)
            {
                return await ResolveUnsourcedRangeAsync(entityId, componentId, request, ct, referenceDepth);
            }
            if (segments.Count == 1)
            {
                return await ResolveSingleStrategyRangeAsync(entityId, componentId, segments[0], request, ct, referenceDepth: referenceDepth);
            }
            return await ResolveStitchedRangeAsync(entityId, componentId, segments, fromTicks, toTicks, axisField, request, ct, referenceDepth);
        }

        // No recognised axis predicate: anchor at now and use the
        // upper bound if present.
        long anchorTicks = RangeSegmentation.TryGetUpperBoundTicks(request.Predicate, axisField ?? ConstantAxisField, out var upperProbe)
            ? upperProbe
            : nowTicks;
        var edge = _world.TemporalEdges.GetActive(entityId, relTypeId, anchorTicks);
        if (!edge.HasValue)
        {
            return await ResolveUnsourcedRangeAsync(entityId, componentId, request, ct, referenceDepth);
        }
        return await ResolveSingleStrategyRangeAsync(entityId, componentId, edge.Value, request, ct, referenceDepth: referenceDepth);
    }

    /// <summary>
    /// Per-segment range retrieval. Selects the strategy node pointed to by
    /// <paramref name="edge"/> and resolves the strategy over <paramref name="request"/>.
    /// Bound strategies go through the source adapter; the other known
    /// strategies use their own range resolution, and null or unknown
    /// strategies yield an empty range.
    /// </summary>
    private async ValueTask<RangeRetrievalResult> ResolveSingleStrategyRangeAsync(
        int entityId, int componentId, TemporalEdge edge, PushdownRequest request,
        CancellationToken ct, long? forceAnchor = null, int referenceDepth = 0)
    {
        var (strategyArchetype, strategyRow) = _world.GetEntity(edge.TargetId);
        return strategyArchetype.Name switch
        {
            "urn:atlas:vocab:BoundStrategyNode" =>
                await ResolveRangeBoundAsync(entityId, componentId, strategyArchetype, strategyRow, request, ct),
            // TS-11.5 leak close: forceAnchor lets stitching seed seg.from into
            // the materialiser's lastMaterialised walk-back region, so the FIRST
            // emission of each non-first segment is locked to seg.from rather
            // than falling under the upstream strategy's open-ended cadence.
            "urn:atlas:vocab:CalculatedStrategyNode" =>
                await ResolveRangeCalculatedAsync(entityId, componentId, strategyArchetype, strategyRow, request, ct, forceAnchor),
            // TS-9.5 §11.3: Static.value is a synthetic, constant-in-time
            // compound — emit one row pinned at the segment start so the
            // engine sees the same shape it would for a SPARQL-bound
            // descriptor-typed property.
            "urn:atlas:vocab:StaticStrategyNode" =>
                ResolveRangeStatic(entityId, strategyArchetype, strategyRow, componentId, edge.ValidFrom),
            "urn:atlas:vocab:CompositeStrategyNode" =>
                await ResolveCompositeRangeAsync(entityId, componentId, request, ct),
            // TS-2.1 §3.1 / §6.4: one indirection hop. Walks to the target
            // entity's own active hasStrategy edge and resolves THAT
            // strategy over the same request, preserving referential
            // transparency.
            "urn:atlas:vocab:ReferenceStrategyNode" =>
                await ResolveReferenceRangeAsync(strategyArchetype, strategyRow, request, ct, referenceDepth),
            // Conformance Registry §9.2 — explicit "no value".
            "urn:atlas:vocab:NullStrategyNode" => EmptyRange(),
            _ => EmptyRange()
        };
    }

    private async ValueTask<RangeRetrievalResult> ResolveReferenceRangeAsync(
        Archetype strategyArchetype, int strategyRow, PushdownRequest request,
        CancellationToken ct, int referenceDepth)
    {
        if (referenceDepth >= MaxReferenceDepth)
        {
            throw new InvalidOperationException(
                $"ReferenceStrategy chain exceeded {MaxReferenceDepth} hops — likely a reference cycle.");
        }

        if (!TryResolveReferenceTarget(strategyArchetype, strategyRow, out int targetEntityId, out int targetComponentId))
        {
            return EmptyRange();
        }

        return await ResolveRangeAsync(targetEntityId, targetComponentId, request, ct, referenceDepth + 1);
    }

    /// <summary>
    /// TS-2.1 §11.4 / TS-1.0 §7.10 — stitched range resolution. Walks each
    /// underlying segment in <paramref name="edges"/>, clips the request to
    /// the segment intersection, applies the No-Time-Travel leak guard with
    /// the §7.10.3.2 seam carve-out, concatenates the per-segment results,
    /// and emits a single stitched <see cref="RangeRetrievalResult"/> with
    /// the residual that the Volcano evaluator should re-apply (the request
    /// with its axis comparisons stripped).
    /// </summary>
    private async ValueTask<RangeRetrievalResult> ResolveStitchedRangeAsync(
        int entityId, int componentId,
        List<TemporalEdge> edges, long from, long to, string axisField,
        PushdownRequest request, CancellationToken ct, int referenceDepth = 0)
    {
        var stitched = new List<CompoundValue>();
        for (int i = 0; i < edges.Count; i++)
        {
            // Cancellation is checked once per segment, so a long stitch stops between segment
            // resolutions rather than mid-segment.
            ct.ThrowIfCancellationRequested();
            var edge = edges[i];
            long validFrom = edge.ValidFrom;

            // The first edge may have begun before the window, so its slice starts at the window
            // start rather than at its own ValidFrom.
            long segStart = Math.Max(validFrom, from);
            // Each slice ends where the next edge begins, capped by the window end. The list was
            // sorted by ValidFrom, so slices follow time order. Example: edges at 10 and 20 with
            // window [5, 30] give slices [10, 20) and [20, 30].
            long segEnd = i + 1 < edges.Count
                ? Math.Min(edges[i + 1].ValidFrom, to)
                : to;

            // Half-open: the last slice covers [segStart, segEnd]; intermediate
            // slices cover [segStart, segEnd) so seam timestamps appear once.
            bool isLast = (i + 1 == edges.Count);
            if (segStart >= segEnd)
            {
                continue;
            }

            var clippedRequest = RangeSegmentation.ClipRequestToSegment(request, axisField, segStart, segEnd);
            // forceAnchor seeds segStart so that calculated strategies emit their first row of a
            // non-first segment at the seam itself.
            var segResult = await ResolveSingleStrategyRangeAsync(
                entityId, componentId, edge, clippedRequest, ct, forceAnchor: segStart, referenceDepth: referenceDepth);
            // The guard gets the edge's own ValidFrom rather than segStart, so the seam rule is
            // judged against the edge's true start even when the window clipped it.
            var guarded = RangeSegmentation.ApplyLeakGuardAndSeam(
                segResult.Values, axisField, validFrom, segEnd, isLast);
            stitched.AddRange(guarded);
        }

        // Residual: strip axis comparisons covered by per-segment clipping
        // (they would just re-filter on seam-pinned rows). Limit/skip stay
        // at the result level — the engine applies them after stitching.
        var residual = request.IsEmpty
            ? PushdownResidual.Empty
            : new PushdownResidual(
                RangeSegmentation.StripAxisComparisons(request.Predicate, axisField),
                request.SortKeys,
                request.Limit,
                request.Skip);

        return new RangeRetrievalResult(stitched, residual, axisField);
    }

    /// <summary>
    /// TS-2.1 §11.4 / §11.5 — Bound strategy retrieval. Reads the strategy
    /// node's bindingPath, asks the source adapter for a range, and maps
    /// the result straight through.
    /// </summary>
    private async ValueTask<RangeRetrievalResult> ResolveRangeBoundAsync(
        int entityId, int componentId,
        Archetype strategyArchetype, int strategyRow,
        PushdownRequest request, CancellationToken ct)
    {
        string? bindingPath = ReadBindingPath(strategyArchetype, strategyRow);
        var ownerArch = _world.GetEntityArchetype(entityId);
        var compoundType = _world.GetCompoundPropertyType(ownerArch, componentId);
        // Bound range reads need both a binding path and a compound type; scalar bound properties
        // yield an empty range here.
        if (bindingPath is null || compoundType is null)
        {
            return EmptyRange();
        }

        // The store applies whatever of the request it can and reports the rest as the residual,
        // which is passed on unchanged.
        var storeResult = await _store.GetRangeAsync(bindingPath, request, compoundType, ct);
        return new RangeRetrievalResult(storeResult.Values, storeResult.Residual, compoundType.TimeAxisFieldName);
    }

    private async ValueTask<RangeRetrievalResult> ResolveRangeCalculatedAsync(
        int entityId,
        int componentId,
        Archetype strategyArchetype,
        int strategyRow,
        PushdownRequest request,
        CancellationToken ct,
        long? forceAnchor = null)
    {
        var visited = new HashSet<(int entityId, int componentId)>();
        var calculatedRangeResolver = new CalculatedRangeResolver(_world, _functionRegistry, this);
        return await calculatedRangeResolver.ResolveAsync(
            entityId,
            strategyArchetype,
            strategyRow,
            componentId,
            request,
            visited,
            ct,
            forceAnchor);
    }

    /// <summary>
    /// TS-9.5 §11.3 — Static strategies are constants, so a "by-range"
    /// resolution is a one-row materialisation. A compound value is
    /// returned as is; a scalar value without a compound type becomes a
    /// one-field compound pinned at <paramref name="changeDateTicks"/>.
    /// </summary>
    private RangeRetrievalResult ResolveRangeStatic(
        int ownerEntityId,
        Archetype strategyArchetype,
        int strategyRow,
        int componentId,
        long changeDateTicks)
    {
        var ownerArch = _world.GetEntityArchetype(ownerEntityId);
        if (!_world.Components.TryGetId("@strategy:value", out int valueColId))
        {
            return EmptyRange();
        }
        var raw = strategyArchetype.GetColumnUntyped(valueColId)?.GetBoxed(strategyRow);
        // A null static value gives zero rows rather than one null row.
        if (raw is null)
        {
            return EmptyRange();
        }

        var wrapped = WrapCompoundLiteral(raw, ownerArch, componentId);
        if (wrapped is CompoundValue cv)
        {
            var type = _world.GetCompoundPropertyType(ownerArch, componentId);
            return new RangeRetrievalResult([cv], PushdownResidual.Empty, type?.TimeAxisFieldName);
        }

        // A non-compound result with a declared compound type could not be wrapped, so it yields
        // nothing; only properties without a compound type get the synthetic scalar row.
        var descriptor = _world.GetCompoundPropertyType(ownerArch, componentId);
        if (descriptor is null)
        {
            return ConstantScalarRange(raw, ownerArch, componentId, changeDateTicks);
        }

        return EmptyRange();
    }

    private RangeRetrievalResult ConstantScalarRange(object raw, Archetype owner, int componentId, long changeDateTicks)
    {
        // The physical compiler path materialises scalar Static/NullStrategy
        // nodes as their direct property value. Some higher layers still treat
        // everything as compound, so synthesise the same one-field compound
        // shape used by their point-read coercion path when there is no physical
        // scalar descriptor for this property.
        var range = _world.TryGetScalarPropertyRange(owner, componentId);
        // Without a scalar range the raw value is used as is and its XSD type is inferred from the
        // CLR type, falling back to string.
        object? publicValue = range is null ? raw : XsdCoercion.ToPublic(raw, range);
        string xsd = range ?? XsdForClr(publicValue);
        var clrType = XsdTypes.GetPublicClrType(xsd) ?? publicValue?.GetType() ?? typeof(object);
        var descriptor = new CompoundTypeDescriptor(
            ConstantScalarCompoundUri,
            new[]
            {
                new CompoundFieldDescriptor(ConstantAxisField, typeof(long), "http://www.w3.org/2001/XMLSchema#long", null, true),
                new CompoundFieldDescriptor(ConstantValueField, clrType, xsd, null, false),
            });
        // The single row is timestamped at the segment start, so a static value over a range shows
        // up once, at the moment its strategy began.
        var compound = new CompoundValue(descriptor, new object?[] { changeDateTicks, publicValue });
        return new RangeRetrievalResult([compound], PushdownResidual.Empty, ConstantAxisField);
    }

    private static string XsdForClr(object? value)
    {
        return value switch
        {
            double => "http://www.w3.org/2001/XMLSchema#double",
            float => "http://www.w3.org/2001/XMLSchema#float",
            int => "http://www.w3.org/2001/XMLSchema#int",
            long => "http://www.w3.org/2001/XMLSchema#long",
            bool => "http://www.w3.org/2001/XMLSchema#boolean",
            DateTime => "http://www.w3.org/2001/XMLSchema#dateTime",
            _ => "http://www.w3.org/2001/XMLSchema#string",
        };
    }

    private async ValueTask<RangeRetrievalResult> ResolveCompositeRangeAsync(
        int entityId,
        int componentId,
        PushdownRequest request,
        CancellationToken ct)
    {
        if (!_world.TryGetCompositeEntityBinding(componentId, out var binding) || binding is null)
        {
            return EmptyRange();
        }

        // Unlike the point path, a new context is always created here, and it carries the caller's
        // token.
        var ctx = new ExecutionContext(_world, parameters: null, ct, this);
        var descriptor = binding.Descriptor;
        var memberInputs = new List<PointNormalizer.AlignerInput>(descriptor.Fields.Length);
        foreach (var field in descriptor.Fields)
        {
            ct.ThrowIfCancellationRequested();
            if (!binding.MemberToComponentId.TryGetValue(field.Name, out int memberComponentId))
            {
                continue;
            }

            if (field.NestedCompound is null)
            {
                // Locals are copied for the closure so each constant input reads its own member.
                var memberParentId = entityId;
                var memberCompId = memberComponentId;
                // Scalar members are sampled at whatever anchors the aligner picks; compound
                // members are read as full series over the same request.
                memberInputs.Add(new PointNormalizer.ConstantInput(
                    field.Name,
                    (anchor, token) => ResolveAtAsync(memberParentId, memberCompId, anchor, token, ctx)));
                continue;
            }

            var memberResult = await ResolveRangeAsync(entityId, memberComponentId, request, ct);
            // Every member series adds its timestamps to the anchor timeline.
            memberInputs.Add(new PointNormalizer.SeriesInput(field.Name, memberResult, ContributesToAnchor: true));
        }

        var aligned = await PointNormalizer.AlignAsync(memberInputs, ct);
        if (aligned.Count == 0)
        {
            return EmptyRange();
        }

        var parentValues = new List<CompoundValue>(aligned.Count);
        foreach (var row in aligned)
        {
            var parentValues_ = new object?[descriptor.Fields.Length];
            for (int i = 0; i < descriptor.Fields.Length; i++)
            {
                // Fields the aligner left out of a row are null in the compound.
                parentValues_[i] = row.Values.TryGetValue(descriptor.Fields[i].Name, out var value)
                    ? value
                    : null;
            }

            parentValues.Add(new CompoundValue(descriptor, parentValues_));
        }

        var residual = request.IsEmpty
            ? PushdownResidual.Empty
            : new PushdownResidual(request.Predicate, request.SortKeys, request.Limit, request.Skip);
        return new RangeRetrievalResult(parentValues, residual, descriptor.TimeAxisFieldName);
    }

    private static RangeRetrievalResult EmptyRange()
        => new([], PushdownResidual.Empty, null);

    private string? ReadBindingPath(Archetype strategyArchetype, int strategyRow)
    {
        if (!_world.Components.TryGetId("urn:atlas:vocab:bindingPath", out int bpCol))
        {
            return null;
        }
        return strategyArchetype.GetColumnUntyped(bpCol)?.GetBoxed(strategyRow) as string;
    }

}
