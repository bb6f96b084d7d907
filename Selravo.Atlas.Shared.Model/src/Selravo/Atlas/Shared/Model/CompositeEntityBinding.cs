using System;
using System.Collections.Generic;

namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Sidecar metadata for a physical node tagged as a composite instance — i.e. an
/// instance that carries its values as slot-participating columns. The composite
/// concept is orthogonal to general columnar storage: composite identity is
/// observed downstream via ClrTypeRegistry.TryGetNodePropertyBinding against
/// the materialized vocab:CompositeEntity shadow node.
///
/// The MemberToComponentId map is the authoritative field-name → comp for this
/// instance. Two instances of the same CompoundValue schema may differ in actual
/// storage layout (e.g. A has flat leaves comp=42/43/44; B has nested leaves
/// comp=15/16/19 with distinct comp ids), so member access via
/// downstream translation targets this binding's per-instance map, not a
/// class-uri-keyed registry entry.
/// </summary>
public sealed class CompositeEntityBinding
{
    public int CompositeComponentId { get; }
    public CompoundTypeDescriptor Descriptor { get; }
    /// <summary>
    /// Lookups must go through this map, not through the descriptor, because leaf ids vary per
    /// instance.
    /// </summary>
    public IReadOnlyDictionary<string, int> MemberToComponentId { get; }

    public CompositeEntityBinding(
        int compositeComponentId,
        CompoundTypeDescriptor descriptor,
        IReadOnlyDictionary<string, int> memberToComponentId)
    {
        // Only the map reference is checked. Its entries are used as given and are not compared
        // against the descriptor's fields.
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(memberToComponentId);
        CompositeComponentId = compositeComponentId;
        Descriptor = descriptor;
        MemberToComponentId = memberToComponentId;
    }
}
