using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Single source of truth for extracting an <see cref="EntityRef"/> from a row slot and
/// resolving its property value — at the current tick or at a specific time.
///
/// All projection/filter/predicate paths that read a bound entity's property should route
/// through this helper so the EntityRef-vs-node dispatch and the timestamp lookup stay
/// consistent across operator types.
/// </summary>
public static class PropertyAccessHelper
{
    /// <summary>
    /// Synchronous property read at <c>CurrentTicks</c>. Returns null when the slot is
    /// neither an EntityRef nor a reified EdgeRef, or when the property hasn't been set
    /// on the node/edge.
    /// </summary>
    public static object? GetProperty(Row row, ExecutionContext ctx, int slot, int componentId)
    {
        // The slot may hold any runtime value; only node and reified-edge references resolve,
        // everything else reads as null.
        var value = row[slot];

        // An asOf of 0 asks for the current tick; blocking on the ValueTask keeps this usable from
        // synchronous evaluators.
        if (value is EntityRef entityRef)
        {
            // Node - fast path
            return ctx.ResolvePropertyAsync(entityRef.EntityId, componentId, 0)
                .GetAwaiter().GetResult();
        }

        // A negative EdgeEntityId marks an edge that is not reified and so has no property storage
        // of its own.
        if (value is EdgeRef edgeRef && edgeRef.EdgeEntityId >= 0)
        {
            // For reified edges, the edge has properties like a node
            return ctx.ResolvePropertyAsync(edgeRef.EdgeEntityId, componentId, 0)
                .GetAwaiter().GetResult();
        }

        return null;
    }

    /// <summary>
    /// Asynchronous variant — preferred where the caller is already async and the
    /// synchronous overhead is undesirable. Only EntityRef slots are resolved.
    /// </summary>
    public static ValueTask<object?> GetPropertyAsync(Row row, ExecutionContext ctx, int slot, int componentId)
    {
        // Unlike the synchronous variant, EdgeRef slots are not resolved here and yield null.
        if (row[slot] is EntityRef entityRef)
            return ctx.ResolvePropertyAsync(entityRef.EntityId, componentId, 0);
        return ValueTask.FromResult<object?>(null);
    }

    /// <summary>
    /// #538 F-A2: walk an intermediate-compound path. The sub-path is a
    /// dot-separated chain of nested compound fields (`sub.field`); this resolver
    /// dispatches that path against the nested compound's layout, returning
    /// the nested-value object (or null when missing / unset). Caller is then
    /// responsible for the final scalar field read (typically via
    /// <see cref="GetNestedField"/>).
    /// </summary>
    public static object? GetIntermediateCompound(
        Row row, ExecutionContext ctx, int slot, int compoundCompId, string subPath)
    {
        var value = row[slot];
        // Same node-or-reified-edge dispatch as the other readers; -1 is the sentinel for "nothing
        // to read".
        var entityId = value switch
        {
            EntityRef er => er.EntityId,
            EdgeRef edgeRef when edgeRef.EdgeEntityId >= 0 => edgeRef.EdgeEntityId,
            _ => -1,
        };

        if (entityId < 0) return null;

        // No compound binding for this archetype and component means the path cannot exist, so the
        // read is null rather than an error.
        if (!ctx.World.TryGetCompoundPropertyBinding(
                ctx.World.GetEntityArchetype(entityId), compoundCompId, out var binding) ||
            binding == null)
        {
            return null;
        }

        // An empty sub-path yields zero segments, so the walk below leaves the root descriptor in
        // place and the whole compound is materialised.
        var segments = subPath.Length == 0
            ? Array.Empty<string>()
            : subPath.Split('.');

        // Find the descriptor at the end of the sub-path so the materialiser
        // produces the right kind of object (CompoundValue or nested dictionary).
        // For the simple one-level case (subPath='sub'), the descriptor is
        // `binding.Descriptor.Fields[sub].NestedCompound`. For multi-level, walk.
        var targetDescriptor = binding.Descriptor;
        foreach (var segment in segments)
        {
            // An unknown segment name ends the walk with null instead of throwing.
            if (!targetDescriptor.FieldIndex.TryGetValue(segment, out var idx)) return null;
            var nested = targetDescriptor.Fields[idx].NestedCompound;
            if (nested == null) return null;            // sub-path crossed a non-compound
            targetDescriptor = nested;
        }

        // Segments are passed along with the final descriptor so the materialiser can locate the
        // nested slice within the root binding.
        return CompoundValueMaterializer.MaterializeSubAsync(
                ctx, entityId, binding, targetDescriptor, segments, timestamp: 0).GetAwaiter().GetResult();
    }

    /// <summary>
    /// #538 F-A1: read a named field out of a materialised compound or nested
    /// dictionary. Throws when the value is neither null nor a compound/dictionary.
    /// </summary>
    public static object? GetNestedField(object? inner, string fieldName)
    {
        // Three shapes of compound are accepted; a missing key in either dictionary form reads as
        // null, matching a missing compound field.
        return inner switch
        {
            CompoundValue cv2 => cv2.GetField(fieldName),
            IDictionary<string, object?> dict =>
                dict.TryGetValue(fieldName, out var v) ? v : null,
            System.Collections.IDictionary legacy =>
                legacy.Contains(fieldName) ? legacy[fieldName] : null,
            null => null,
            _ => throw new InvalidOperationException(
                $"Cannot access field '{fieldName}' on non-compound value of type {inner.GetType().Name}."),
        };
    }

    /// <summary>
    /// Synchronous property read at an absolute tick. <c>timestampValue</c> is coerced
    /// to ticks via <see cref="XsdCoercion.TicksFrom"/>.
    /// Returns null when the slot is neither an EntityRef nor a reified EdgeRef, when the
    /// timestamp is null or can't be coerced to ticks, or when no version is visible at that tick.
    /// </summary>
    public static object? ValueAtSync(Row row, ExecutionContext ctx, int entitySlot, int componentId, object? timestampValue)
    {
        var value = row[entitySlot];
        var entityId = value switch
        {
            EntityRef er => er.EntityId,
            EdgeRef edgeRef when edgeRef.EdgeEntityId >= 0 => edgeRef.EdgeEntityId,
            _ => -1,
        };

        if (entityId < 0) return null;
        // Null is checked before coercion so a missing timestamp never reaches TicksFrom.
        if (timestampValue == null) return null;

        // The timestamp arriving here is expected to be absolute, so plain
        // coercion to ticks is enough.
        var ticks = XsdCoercion.TicksFrom(timestampValue);
        // A value that cannot be coerced yields null, not the current-tick value, so callers
        // cannot confuse "no time" with "now".
        if (!ticks.HasValue) return null;

        // Here the tick is non-zero and absolute; 0 would instead mean the current tick in
        // ResolvePropertyAsync.
        return ctx.ResolvePropertyAsync(entityId, componentId, ticks.Value).GetAwaiter().GetResult();
    }

    /// <summary>
    /// #138: every reserved virtual property on a single value type lives behind one
    /// method with one switch. The result is driven by the runtime value in the slot:
    /// archetype references expose <c>typeId</c>/<c>label</c>, nodes expose
    /// <c>typeId</c>/<c>entityId</c>/<c>row</c>, edges expose <c>typeId</c> and, when
    /// reified, <c>entityId</c>/<c>row</c>. Compounds and dictionaries return the named field.
    /// </summary>
    public static object? GetVirtualProperty(Row row, ExecutionContext ctx, int slot, string propertyName)
    {
        var value = row[slot];

        // ---- ArchetypeRef: schema-defining archetype ----
        if (value is ArchetypeRef archetypeRef)
        {
            // label takes the text after the last ':'; a name with no ':' is returned whole.
            var archetype = ctx.World.GetArchetypeById(archetypeRef.ArchetypeId);
            return propertyName switch
            {
                // IRI: the archetype's stable name.
                "typeId" => archetype.Name,
                // label: the trailing :-segment of the IRI.
                "label" => archetype.Name.Split(':').Last(),
                _ => null,
            };
        }

        // ---- EntityRef: live node instance ----
        if (value is EntityRef entityRef)
        {
            // The entity is looked up in the world again so typeId reflects its actual archetype,
            // not the one recorded in the reference.
            var (actualArch, row_) = ctx.World.GetEntity(entityRef.EntityId);
            return propertyName switch
            {
                // IRI: runtime class — actualArch is the leaf the row was created under,
                // not the entity hierarchy root the declaration narrowed to.
                "typeId" => actualArch.Name,
                // Stable UUID from the entity's @entity:Uri column, when populated.
                "entityId" => GetEntityUri(actualArch, row_, ctx.World),
                // World row index.
                "row" => row_,
                _ => null,
            };
        }

        // ---- EdgeRef: dispatch on which value we want ----
        if (value is EdgeRef edgeRef)
        {
            // typeId comes from the relationship type and works for unreified edges; the other
            // properties need an edge entity.
            if (propertyName == "typeId")
                return ctx.World.GetRelTypeName(edgeRef.TypeId);
            if (edgeRef.EdgeEntityId < 0)
                return null;
            var (edgeArch, edgeRow) = ctx.World.GetEntity(edgeRef.EdgeEntityId);
            return propertyName switch
            {
                "entityId" => GetEntityUri(edgeArch, edgeRow, ctx.World),
                "row" => edgeRow,
                _ => null,
            };
        }

        // ---- CompoundValue: NamedGraph / structured sub-object ----
        if (value is CompoundValue cv)
            return cv.GetField(propertyName);

        // ---- IDictionary<string, object?>: snapshot-path compound out (#506) ----
        // A missing key reads as null.
        if (value is IDictionary<string, object?> dict)
        {
            return dict.TryGetValue(propertyName, out var v) ? v : null;
        }
        if (value is System.Collections.IDictionary idict)
        {
            return idict.Contains(propertyName) ? idict[propertyName] : null;
        }

        // Scalars and unknown value kinds have no virtual properties.
        return null;
    }

    /// <summary>
    /// Resolves the well-known <c>@entity:Uri</c> meta-property to its string value on
    /// the (archetype, row) the entity resolved to. Returns null when the component is
    /// absent from the registry (compound-typed / untyped / unregistered schemas) or
    /// when the column at the row has no value yet.
    /// </summary>
    private static object? GetEntityUri(Archetype archetype, int entityRow, World world)
    {
        // Returns false for untyped / compound-typed schemas, in which case there is
        // no URI slot at all and the read is null.
        if (!world.Components.TryGetId("@entity:Uri", out var uriComp)) return null;
        // The archetype may lack the URI column even when the component is registered; a null
        // column gives a null read.
        var column = archetype.GetColumnUntyped(uriComp);
        return column?.GetBoxed(entityRow);
    }
}
