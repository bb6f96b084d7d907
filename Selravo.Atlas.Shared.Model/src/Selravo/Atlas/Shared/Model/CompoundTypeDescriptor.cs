using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Uniform field-descriptor surface for a compound type, regardless of origin.
/// Bound and embedded descriptors are derived at schema-load time from OWL
/// triples; generated descriptors are derived from a CompoundType emitter
/// attribute on a user-supplied class. All three flows consume the same
/// CompoundTypeDescriptor type and emit individual scalar SoA columns per
/// leaf field — the descriptor records the CLR type of all three.
/// </summary>
public sealed class CompoundTypeDescriptor
{
    public string Uri { get; }
    /// <summary>
    /// The three lazy caches below assume Fields never changes after construction. Mutating the
    /// array in place leaves them stale.
    /// </summary>
    private IReadOnlyDictionary<string, int>? _fieldIndex;
    private bool? _hasNestedCompoundFields;
    private int? _timeAxisFieldIndex;

    public CompoundFieldDescriptor[] Fields { get; }

    public CompoundTypeDescriptor(string uri, CompoundFieldDescriptor[] fields)
    {
        Uri = uri;
        Fields = fields;
    }


    /// <summary>Name → field-array-index. Lazily built; used by CompoundValue.GetField.</summary>
    public IReadOnlyDictionary<string, int> FieldIndex
    {
        get
        {
            // No locking. Concurrent first reads may each build a dictionary; the result is the
            // same either way.
            if (_fieldIndex != null) return _fieldIndex;
            var dict = new Dictionary<string, int>(Fields.Length, StringComparer.Ordinal);
            for (int i = 0; i < Fields.Length; i++)
                dict[Fields[i].Name] = i;
            _fieldIndex = dict;
            return dict;
        }
    }

    /// <summary>True when any field's ClrType is a CompoundValue. Used by TranslateCompoundStep to gate the value-aware translator path.</summary>
    public bool HasNestedCompoundFields
    {
        get
        {
            if (_hasNestedCompoundFields.HasValue) return _hasNestedCompoundFields.Value;
            bool found = false;
            for (int i = 0; i < Fields.Length; i++)
                if (Fields[i].NestedCompound != null) { found = true; break; }
            _hasNestedCompoundFields = found;
            return found;
        }
    }

    /// <summary>Index of the top-level field marked IsTimeAxis, or -1 if no field carries that flag. Lazily computed; cached.</summary>
    public int TimeAxisFieldIndex
    {
        get
        {
            if (_timeAxisFieldIndex.HasValue) return _timeAxisFieldIndex.Value;
            int idx = -1;
            for (int i = 0; i < Fields.Length; i++)
                if (Fields[i].IsTimeAxis) { idx = i; break; }
            _timeAxisFieldIndex = idx;
            return idx;
        }
    }

    /// <summary>Name of the top-level field marked IsTimeAxis (e.g. "timestamp"), or null if no field carries that flag. The compound's authoritative temporal-domain field.</summary>
    public string? TimeAxisFieldName
    {
        get
        {
            int idx = TimeAxisFieldIndex;
            return idx < 0 ? null : Fields[idx].Name;
        }
    }

    /// <summary>Walk the descriptor depth-first, yielding the full path to each leaf field (non-CompoundValue ClrType) together with its descriptor. Used by the synthesis pass to assign one SoA component per leaf with a dotted URI; the Resolve-time loop reads component URIs and reassembles them here into a CompoundValue.</summary>
    public IEnumerable<(IReadOnlyList<string> Path, CompoundFieldDescriptor Leaf)> EnumerateLeaves()
    {
        return EnumerateLeavesCore(new List<string>());
    }

    private IEnumerable<(IReadOnlyList<string> Path, CompoundFieldDescriptor Leaf)> EnumerateLeavesCore(List<string> prefix)
    {
        foreach (var f in Fields)
        {
            // One shared prefix list is mutated in place, so each yielded path must be copied.
            prefix.Add(f.Name);
            if (f.NestedCompound != null)
            {
                // A descriptor that nests itself, directly or indirectly, recurses without end.
                foreach (var inner in f.NestedCompound.EnumerateLeavesCore(prefix))
                    yield return inner;
            }
            else
            {
                // ToArray gives each yielded path its own copy. Without it, every yielded path
                // would alias the shared list and change as the walk continues.
                yield return (prefix.ToArray(), f);
            }
            // Popping after the recursion restores the prefix for the next sibling. For
            // timestamp{fsn,ns}, value this yields ["timestamp","fsn"], ["timestamp","ns"],
            // ["value"].
            prefix.RemoveAt(prefix.Count - 1);
        }
    }

    // Generated binding — reflection-derived CLR type + per-leaf typed-field
    // accessor delegates keyed by dotted leaf path. Memoizes the per-value
    // reflection work that every Resolve, vocab literalize, MintInstance,
    // predicate translate, and arg extract would otherwise pay. The public
    // accessors are annotated [JsonIgnore] because bindings span assemblies.
    // The fields are set only through BindGenerated.
    private System.Type? _generatedClrType;
    private IReadOnlyDictionary<string, Func<object, object?>>? _fieldGetters;

    private CompoundTypeDescriptor? _bindingFallback;

    [JsonIgnore]
    public System.Type? GeneratedClrType => _generatedClrType ?? _bindingFallback?.GeneratedClrType;
    [JsonIgnore]
    public IReadOnlyDictionary<string, Func<object, object?>>? FieldGetters => _fieldGetters ?? _bindingFallback?.FieldGetters;

    /// <summary>The single sanctioned path for binding generated accessors onto a descriptor. Called from ClrTypeRegistry.BindFromAssembly. A later call replaces any earlier binding.</summary>
    public void BindGenerated(System.Type clrType, IReadOnlyDictionary<string, Func<object, object?>> getters)
    {
        _generatedClrType = clrType;
        // Replaces both fields together so the type and its getters always come from the same
        // binding.
        _fieldGetters = getters;
    }

    /// <summary>Wire a descriptor to an OWL-local fallback parent. Idempotent; self-wires are skipped. Called by ClrTypeRegistry.SetCompoundTypeDescriptor.</summary>
    public void SetBindingFallback(CompoundTypeDescriptor baseDescriptor)
    {
        // Only direct self-reference is rejected. A longer cycle A→B→A would recurse forever in
        // GeneratedClrType.
        if (!ReferenceEquals(baseDescriptor, this))
            _bindingFallback = baseDescriptor;
    }

    /// <summary>Unbind generated accessors from this descriptor. Used when the OWL is replaced and the new assembly may not bind: null out the explicit fields. Once unbound, GeneratedClrType falls through to whichever parent in the _bindingFallback chain happens to be bound (or null if none).</summary>
    public void UnbindGenerated()
    {
        // The fallback link is kept, so this does not reset the descriptor to an unbound state.
        _generatedClrType = null;
        _fieldGetters = null;
    }
}

/// <summary>
/// One field (pole) of a compound — a named slot with a CLR type and an
/// enrichment-independent URI for that CLR type. The ClrType is the leaf
/// type for value extraction; the TypeUri is resolved independently (via
/// ClrTypeRegistry.TryGetTypeUri) and may coincide with ClrType.FullName for
/// leaf scalars.
/// </summary>
public sealed class CompoundFieldDescriptor
{
    public string Name { get; }
    [JsonIgnore]
    public System.Type ClrType { get; }
    public string TypeUri { get; }

    /// <summary>If this field's CLR type is a CompoundValue (e.g. 2-pole field with nested 4-pole CompoundValue),
    /// this is the nested descriptor. Set at ExpandForProperties time by derive-from-value.</summary>
    public CompoundTypeDescriptor? NestedCompound { get; }

    /// <summary>True when this top-level field of a compound is the compound's intrinsic temporal axis — most often named "timestamp". At most one field per compound carries this flag. Set when a CompoundValue is constructed from a class with a [TimeAxis] attribute on a member, or hand-set by authors of OWL declarations where the temporal-axis field is not named "timestamp".</summary>
    public bool IsTimeAxis { get; }

    public CompoundFieldDescriptor(string name, System.Type clrType, string typeUri, CompoundTypeDescriptor? nestedCompound = null, bool isTimeAxis = false)
    {
        Name = name;
        ClrType = clrType;
        TypeUri = typeUri;
        NestedCompound = nestedCompound;
        IsTimeAxis = isTimeAxis;
    }
}
