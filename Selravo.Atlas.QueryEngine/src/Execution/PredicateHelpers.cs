using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution;

internal static class PredicateHelper
{
    /// <summary>
    /// Evaluates a predicate expression and returns true only if the result is the bool value true.
    /// NULL or non-boolean results are treated as false (reject the filter row).
    /// This implements SQL-style WHERE semantics.
    /// </summary>
    public static bool IsTrue(object value) => value is bool b && b;
}

internal static class ListPredicateHelper
{
    public static object Evaluate(ListPredicateKind kind,
            Func<Row, ExecutionContext, object> listDelegate,
            StrongBox<object> elementBox,
            Func<Row, ExecutionContext, object> predicateDelegate,
            Row row, ExecutionContext ctx)
    {
        var list = listDelegate(row, ctx);
        if (list is not IEnumerable e || list is string)
        {
            return null;
        }

        var passed = 0;
        var failed = 0;

        try
        {
            foreach (var item in e.Cast<object>())
            {
                elementBox.Value = item;
                var result = predicateDelegate(row, ctx);
                if (result is true)
                {
                    passed++;
                }
                else
                {
                    failed++;
                }
            }
        }
        finally
        {
            elementBox.Value = null;
        }

        return kind switch
        {
            ListPredicateKind.All => failed == 0,
            ListPredicateKind.Any => passed > 0,
            ListPredicateKind.None => passed == 0,
            _ => passed == 1, // Single
        };
    }
}

internal static class ListComprehensionHelper
{
    public static object Evaluate(
            Func<Row, ExecutionContext, object> listDelegate,
            StrongBox<object> elementBox,
            Func<Row, ExecutionContext, bool> predicateDelegate,
            Func<Row, ExecutionContext, object> projectionDelegate,
            Row row, ExecutionContext ctx)
    {
        var list = listDelegate(row, ctx);
        if (list is not IEnumerable enumerable)
        {
            return null;
        }

        var result = new List<object>();
        foreach (var item in enumerable.Cast<object>())
        {
            elementBox.Value = item;

            if (predicateDelegate is null || predicateDelegate(row, ctx))
            {
                result.Add(projectionDelegate is not null
                    ? projectionDelegate(row, ctx)
                    : item);
            }
        }

        elementBox.Value = null;
        return result;
    }

    public static object GetElementProperty(object element, string propertyName, ExecutionContext ctx)
    {
        if (element is null) return null;

        var entityId = element switch
        {
            EntityRef er => er.EntityId,
            EdgeRef edgeRef when edgeRef.EdgeEntityId >= 0 => edgeRef.EdgeEntityId,
            _ => -1,
        };

        if (entityId >= 0)
        {
            var (archetype, _) = ctx.World.GetEntity(entityId);
            var propTable = ctx.World.GetPropertyNameTable(archetype.Name);
            if (propTable is not null && propTable.TryGetValue(propertyName, out var entry) && !entry.IsAmbiguous)
            {
                return ctx.ResolvePropertyAsync(entityId, entry.ComponentId).GetAwaiter().GetResult();
            }

            if (ctx.World.Components.TryGetId(propertyName, out var compId))
            {
                return ctx.ResolvePropertyAsync(entityId, compId).GetAwaiter().GetResult();
            }

            return PropertyAccessHelper.GetVirtualProperty(new Row(1) { [0] = element }, ctx, 0, propertyName);
        }

        return element.GetType().GetProperty(propertyName)?.GetValue(element);
    }
}

public static class NodePropertyReader
{
    /// <summary>
    /// Yields <c>(CanonicalKey, Value)</c> for every emittable property on a node row.
    /// "Emittable" excludes:
    /// <list type="bullet">
    ///   <item>compound-leaf columns owned by a <see cref="CompoundPropertyBinding"/> (the parent
    ///         compound already surfaces the leaf at its own key);</item>
    ///   <item>composite-member component columns owned by a <see cref="CompositeEntityBinding"/>
    ///         (those leaves are reassembled into the parent body).</item>
    /// </list>
    /// Composite and compound roots emit their assembled <see cref="CompoundValue"/>; scalar
    /// properties emit their coerced row value; archetypes without the column omit the key. The
    /// result is yielded in the archetype's column-iteration order.
    /// </summary>
    public static global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.KeyValuePair<string, object?>> ReadEntries(
        World world, Archetype archetype, int row)
    {
        var compositeMembers = BuildCompositeMemberIndex(world);
        foreach (var componentId in archetype.ComponentIds)
        {
            if (!TryClassifyEmittable(world, archetype, componentId, compositeMembers, out var composite, out var compound)) continue;

            var key = world.Components.GetName(componentId);

            object? value;
            if (composite is not null)
            {
                value = AssembleComposite(world, archetype, row, composite);
            }
            else if (compound is not null)
            {
                value = AssembleCompound(archetype, row, compound, compound.Descriptor, new global::System.Collections.Generic.List<string>());
            }
            else
            {
                // Scalar column: coerce the raw CLR value at the property boundary so it
                // surfaces as the declared XSD-typed value.
                var raw = archetype.GetColumnUntyped(componentId)!.GetBoxed(row);
                value = XsdCoercion.FromColumn(raw, world.TryGetScalarPropertyRange(archetype, componentId));
            }

            yield return new global::System.Collections.Generic.KeyValuePair<string, object?>(key, value);
        }
    }

    /// <summary>
    /// Keys-only companion of <see cref="ReadEntries"/> — yields the same set of canonical keys
    /// the entries enumeration emits, but WITHOUT reading any column values.
    /// </summary>
    /// <remarks>
    /// The classification rules of <see cref="ReadEntries"/> apply unchanged: compound-leaf
    /// columns and composite-member columns are skipped, composite and compound roots are
    /// emitted, and scalar columns are emitted when the archetype holds them.
    /// </remarks>
    public static global::System.Collections.Generic.IEnumerable<string> ReadKeys(World world, Archetype archetype)
    {
        var compositeMembers = BuildCompositeMemberIndex(world);
        foreach (var componentId in archetype.ComponentIds)
        {
            if (TryClassifyEmittable(world, archetype, componentId, compositeMembers, out _, out _))
            {
                yield return world.Components.GetName(componentId);
            }
        }
    }

    /// <summary>
    /// Decides whether a component surfaces as a key on the row. Compound leaves and
    /// composite-member columns are skipped; composite and compound roots are emitted with
    /// their binding; any other component is emitted when the archetype holds its column.
    /// </summary>
    private static bool TryClassifyEmittable(World world, Archetype archetype, int componentId,
        global::System.Collections.Generic.HashSet<int>? compositeMembers,
        out CompositeEntityBinding? composite, out CompoundPropertyBinding? compound)
    {
        composite = null;
        compound = null;

        // Compound-leaf columns surface via the parent compound's key.
        if (world.TryGetCompoundLeafBinding(archetype, componentId, out _, out _)) return false;

        // Composite-member component columns surface via the parent composite's key.
        if (compositeMembers is not null && compositeMembers.Contains(componentId)) return false;

        if (world.TryGetCompositeEntityBinding(componentId, out composite) && composite is not null) return true;
        if (world.TryGetCompoundPropertyBinding(archetype, componentId, out compound) && compound is not null) return true;

        // Orphaned column — skip.
        return archetype.GetColumnUntyped(componentId) is not null;
    }

    /// <summary>
    /// Builds the set of component IDs that participate as members of any registered
    /// composite. Returns <c>null</c> when the model carries no composites so the
    /// hot-path read skips the per-call HashSet allocation.
    /// </summary>
    private static global::System.Collections.Generic.HashSet<int>? BuildCompositeMemberIndex(World world)
    {
        var composites = world.CompositeEntities;
        if (composites.Count == 0) return null;
        var set = new global::System.Collections.Generic.HashSet<int>();
        foreach (var binding in composites.Values)
        {
            foreach (var memberCompId in binding.MemberToComponentId.Values)
            {
                set.Add(memberCompId);
            }
        }
        return set;
    }

    /// <summary>
    /// Assembles a recursive <see cref="CompoundValue"/> for a composite root by walking
    /// <see cref="CompositeEntityBinding.MemberToComponentId"/>: nested composite members
    /// recurse, compound members are assembled from their leaf columns, scalar members coerce
    /// at the XSD boundary. Returns <c>null</c> when every member is non-populated.
    /// </summary>
    private static CompoundValue? AssembleComposite(World world, Archetype archetype, int row, CompositeEntityBinding binding)
    {
        var descriptor = binding.Descriptor;
        var values = new object?[descriptor.Fields.Length];
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            var field = descriptor.Fields[i];
            if (!binding.MemberToComponentId.TryGetValue(field.Name, out var memberCompId)) continue;

            if (world.TryGetCompositeEntityBinding(memberCompId, out var nestedBinding) && nestedBinding is not null)
            {
                values[i] = AssembleComposite(world, archetype, row, nestedBinding);
                continue;
            }
            if (world.TryGetCompoundPropertyBinding(archetype, memberCompId, out var nestedCompound) && nestedCompound is not null)
            {
                values[i] = AssembleCompound(archetype, row, nestedCompound, nestedCompound.Descriptor, new global::System.Collections.Generic.List<string>());
                continue;
            }
            var memberRaw = archetype.GetColumnUntyped(memberCompId)?.GetBoxed(row);
            values[i] = XsdCoercion.FromColumn(memberRaw, field.TypeUri);
        }
        return CompoundValue.OrNull(descriptor, values);
    }

    /// <summary>
    /// Assembles a recursive <see cref="CompoundValue"/> for a compound root by walking
    /// <see cref="CompoundTypeDescriptor.Fields"/> and reading each leaf column by its
    /// dot-joined path. Returns <c>null</c> when every field is non-populated.
    /// </summary>
    private static CompoundValue? AssembleCompound(Archetype archetype, int row, CompoundPropertyBinding binding, CompoundTypeDescriptor descriptor, global::System.Collections.Generic.List<string> pathPrefix)
    {
        var values = new object?[descriptor.Fields.Length];
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            var field = descriptor.Fields[i];
            pathPrefix.Add(field.Name);
            if (field.NestedCompound is not null)
            {
                values[i] = AssembleCompound(archetype, row, binding, field.NestedCompound, pathPrefix);
            }
            else
            {
                var fullPath = string.Join(".", pathPrefix);
                if (binding.LeafPathToCompId.TryGetValue(fullPath, out var leafCompId))
                {
                    var leafRaw = archetype.GetColumnUntyped(leafCompId)?.GetBoxed(row);
                    values[i] = XsdCoercion.FromColumn(leafRaw, field.TypeUri);
                }
            }
            pathPrefix.RemoveAt(pathPrefix.Count - 1);
        }
        return CompoundValue.OrNull(descriptor, values);
    }
}
