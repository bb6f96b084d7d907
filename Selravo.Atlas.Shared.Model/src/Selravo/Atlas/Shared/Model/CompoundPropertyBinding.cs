using System;
using System.Collections.Generic;

namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Physical-storage metadata for an instance carrying values of a multi-field
/// compound type per slot. Captured at ExpandForProperties time so downstream
/// passes (query rewriter, translator, AI-tool) never need to reconstruct the
/// layout from the in-synth CompoundValue values at hand — those may be short-
/// circuited away during density scan in track sessions where all leaves
/// remain null in this synth.
/// </summary>
public sealed class CompoundPropertyBinding
{
    /// <summary>The single shared comp id that holds the whole compound for this instance's leaves.</summary>
    public int CompoundComponentId { get; }

    /// <summary>Schema for the compound instance — leaf paths from descriptor.EnumerateLeaves().</summary>
    public CompoundTypeDescriptor Descriptor { get; }

    /// <summary>Per-leaf comp id lookup. Key is dot-joined path ("timestamp.fsn"). Value is the synth-allocated comp id that stores the leaf column for this instance.</summary>
    public IReadOnlyDictionary<string, int> LeafPathToCompId { get; }

    /// <summary>True when this compound is static-stored — the body has a StaticValue Join, and BoundProperties carries the URI. ExpandForProperties stamped the compoundComp's column with the baked value, so Resolve reads it through VectorColumnBuffer.ResolveColumnValue. False for bound or calculated compounds; local-only concept, not a temporal-query clause flavor.</summary>
    public bool IsStaticStored { get; }

    public CompoundPropertyBinding(
        int compoundComponentId,
        CompoundTypeDescriptor descriptor,
        IReadOnlyDictionary<string, int> leafPathToCompId,
        bool isStaticStored)
    {
        // compoundComponentId is not validated, so any int, including a negative one, is accepted.
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(leafPathToCompId);
        CompoundComponentId = compoundComponentId;
        Descriptor = descriptor;
        // The map is stored, not copied. Later changes through the caller's reference are visible
        // here.
        LeafPathToCompId = leafPathToCompId;
        IsStaticStored = isStaticStored;
    }
}
