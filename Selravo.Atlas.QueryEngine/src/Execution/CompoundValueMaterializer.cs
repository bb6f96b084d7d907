/*
 * Builds CompoundValue instances from leaf components resolved through an ExecutionContext at a
 * timestamp, from a snapshot of leaf values keyed by component id, or from CLR shapes such as
 * dictionaries and generated record structs. The two leaf walks share one mutable path list. They
 * push each field name before visiting it and pop it afterwards, so the joined dotted path matches
 * the keys of LeafPathToCompId. Leaf values are coerced with XsdCoercion.FromColumn, while the
 * dictionary and record-struct conversions go through XsdCoercion.ToPublic.
 */
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Materializes a logical compound value from leaf-stored properties.
/// </summary>
public static class CompoundValueMaterializer
{
    public static ValueTask<CompoundValue> MaterializeAsync(
        ExecutionContext ctx, int entityId, CompoundPropertyBinding binding, long timestamp)
    {
        // Starts at the binding's root descriptor with an empty path, so top-level leaves are
        // looked up by their bare field name.
        return MaterializeInternalAsync(ctx, entityId, binding, binding.Descriptor, new List<string>(), timestamp);
    }

    public static ValueTask<CompoundValue> MaterializeSubAsync(
        ExecutionContext ctx, int entityId, CompoundPropertyBinding binding,
        CompoundTypeDescriptor descriptor, IReadOnlyList<string> pathPrefix, long timestamp)
    {
        // The prefix is copied into a new list because the walk appends and removes names on the
        // list it receives, and the caller's list is read-only.
        return MaterializeInternalAsync(ctx, entityId, binding, descriptor, new List<string>(pathPrefix), timestamp);
    }

    private static async ValueTask<CompoundValue> MaterializeInternalAsync(
        ExecutionContext ctx, int entityId, CompoundPropertyBinding binding,
        CompoundTypeDescriptor descriptor, List<string> pathPrefix, long timestamp)
    {
        // One slot per descriptor field, in descriptor order; a leaf whose path has no entry in
        // LeafPathToCompId stays null.
        var values = new object?[descriptor.Fields.Length];
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            var field = descriptor.Fields[i];
            // The name pushed here is popped at the end of the iteration, so after each field the
            // list is back to this call's prefix, and sibling fields get correct paths.
            pathPrefix.Add(field.Name);

            if (field.NestedCompound != null)
            {
                // Recursively materialize nested compound
                values[i] = await MaterializeInternalAsync(ctx, entityId, binding, field.NestedCompound, pathPrefix, timestamp);
            }
            else
            {
                // With prefix ["address"] and field "city" the key becomes "address.city", which
                // must match the dotted form stored in LeafPathToCompId.
                var fullPath = string.Join(".", pathPrefix);
                // Leaves are awaited one after another; ResolvePropertyAsync caches by entity,
                // component and timestamp, so a leaf resolved earlier in the same execution is not
                // fetched again.
                if (binding.LeafPathToCompId.TryGetValue(fullPath, out var leafCompId))
                {
                    // Use the main execution context cache
                    var raw = await ctx.ResolvePropertyAsync(entityId, leafCompId, timestamp);
                    values[i] = XsdCoercion.FromColumn(raw, field.TypeUri);
                }
            }

            pathPrefix.RemoveAt(pathPrefix.Count - 1);
        }

        return CompoundValue.OrNull(descriptor, values)!;
    }

    /// <summary>
    /// Synchronous counterpart of MaterializeAsync for leaves already loaded, reading each one by
    /// its component id from leafValues instead of resolving it.
    /// </summary>
    public static CompoundValue FromLeafSnapshot(CompoundPropertyBinding binding, IReadOnlyDictionary<int, object?> leafValues)
    {
        return FromLeafSnapshotInternal(binding, binding.Descriptor, new List<string>(), leafValues);
    }

    private static CompoundValue FromLeafSnapshotInternal(
        CompoundPropertyBinding binding, CompoundTypeDescriptor descriptor,
        List<string> pathPrefix, IReadOnlyDictionary<int, object?> leafValues)
    {
        var values = new object?[descriptor.Fields.Length];
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            var field = descriptor.Fields[i];
            pathPrefix.Add(field.Name);

            if (field.NestedCompound != null)
            {
                values[i] = FromLeafSnapshotInternal(binding, field.NestedCompound, pathPrefix, leafValues);
            }
            else
            {
                var fullPath = string.Join(".", pathPrefix);
                // A leaf stays null when its path has no component id or the snapshot holds
                // nothing for that id.
                if (binding.LeafPathToCompId.TryGetValue(fullPath, out var leafCompId) && 
                    leafValues.TryGetValue(leafCompId, out var raw))
                {
                    values[i] = XsdCoercion.FromColumn(raw, field.TypeUri);
                }
            }

            pathPrefix.RemoveAt(pathPrefix.Count - 1);
        }

        return CompoundValue.OrNull(descriptor, values)!;
    }

    /// <summary>
    /// Each field is read through FieldGetters by name; a null getter map or a missing getter
    /// leaves the field null, and the result is constructed directly rather than through OrNull.
    /// </summary>
    public static CompoundValue FromRecordStruct(CompoundTypeDescriptor descriptor, object recordStruct)
    {
        var values = new object?[descriptor.Fields.Length];
        var getters = descriptor.FieldGetters;
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            var field = descriptor.Fields[i];
            object? raw = null;
            if (getters != null && getters.TryGetValue(field.Name, out var getter))
                raw = getter(recordStruct);
            values[i] = ConvertFieldForCompoundValue(field, raw);
        }
        return new CompoundValue(descriptor, values);
    }

    public static CompoundValue FromDictionary(CompoundTypeDescriptor descriptor, IDictionary<string, object?> dict)
    {
        var values = new object?[descriptor.Fields.Length];
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            var field = descriptor.Fields[i];
            // Missing names become null; dictionary keys the descriptor does not name are ignored.
            object? raw = dict.TryGetValue(field.Name, out var v) ? v : null;
            values[i] = ConvertFieldForCompoundValue(field, raw);
        }
        return new CompoundValue(descriptor, values);
    }

    public static CompoundValue FromDictionary(CompoundTypeDescriptor descriptor, System.Collections.IDictionary dict)
    {
        var values = new object?[descriptor.Fields.Length];
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            var field = descriptor.Fields[i];
            // Contains guards the indexer so a missing name yields null.
            var raw = dict.Contains(field.Name) ? dict[field.Name] : null;
            values[i] = ConvertFieldForCompoundValue(field, raw);
        }
        return new CompoundValue(descriptor, values);
    }

    /// <summary>
    /// Converts a raw field value into its canonical <see cref="CompoundValue"/>-embed form.
    /// Scalar fields are coerced through <see cref="XsdCoercion.ToPublic(object, string)"/>;
    /// nested-compound fields accept dictionaries, nested <see cref="CompoundValue"/> instances, or nested record structs.
    /// </summary>
    private static object? ConvertFieldForCompoundValue(CompoundFieldDescriptor field, object? raw)
    {
        // Null returns before any coercion, so ToPublic is never given null.
        if (raw == null) return null;
        if (field.NestedCompound == null)
            return XsdCoercion.ToPublic(raw, field.TypeUri);
        // The generic dictionary case is tested before the non-generic one, so a dictionary
        // implementing both takes the generic overload; a nested value of any other shape is kept
        // unchanged.
        return raw switch
        {
            CompoundValue cv => cv,
            IDictionary<string, object?> dict => FromDictionary(field.NestedCompound, dict),
            System.Collections.IDictionary dict => FromDictionary(field.NestedCompound, dict),
            _ when field.NestedCompound.GeneratedClrType?.IsInstanceOfType(raw) == true
                => FromRecordStruct(field.NestedCompound, raw),
            _ => raw
        };
    }

    /// <summary>
    /// Normalizes a value sourced from storage (Grain state, constructor params, or snapshot) into the
    /// canonical public <see cref="CompoundValue"/> form so that the downstream value pipeline only
    /// ever sees one shape for compounds. <see cref="CompoundValue"/>, <see cref="IDictionary{TKey, TValue}"/>,
    /// <see cref="System.Collections.IDictionary"/>, and generated record structs are all accepted;
    /// anything else (e.g., already-scalar column data) is returned unchanged.
    /// </summary>
    public static object? ToPortableCompound(object? value, CompoundTypeDescriptor descriptor)
    {
        if (value == null) return null;
        if (value is CompoundValue) return value;
        if (value is IDictionary<string, object?> dict) return FromDictionary(descriptor, dict);
        if (value is System.Collections.IDictionary nd) return FromDictionary(descriptor, nd);
        // When GeneratedClrType is null the comparison is false and the value falls through
        // unchanged.
        if (descriptor.GeneratedClrType?.IsInstanceOfType(value) == true)
            return FromRecordStruct(descriptor, value);
        return value;
    }
}
