namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Reference entity fan-out map (Plan D Phase 1).
/// Maps a (source entity id, source component id) pair to the alias entity endpoints
/// that pull values through a synthetic ref:: instance.
/// </summary>
public sealed class ReferenceRouting
{
    /// <summary>
    /// Reference fan-out map. Keyed by (source entity id, source component id); value is the
    /// list of alias endpoints that pull from that source through a ref:: synthetic instance.
    /// </summary>
    public IReadOnlyDictionary<(int sourceEntityId, int sourceComponentId), IReadOnlyList<AliasEndpoint>> SourceToAliasEndpoints { get; }

    /// <summary>All alias entity ids reachable via the reference graph, transitively.</summary>
    public IReadOnlyList<int> ReferencedComponents { get; }

    public ReferenceRouting(
        IReadOnlyDictionary<(int, int), IReadOnlyList<AliasEndpoint>> sourceToAliasEndpoints,
        IReadOnlyList<int> referencedComponents)
    {
        // Maps are stored by reference; ReferencedComponents order is whatever the caller built.
        SourceToAliasEndpoints = sourceToAliasEndpoints;
        ReferencedComponents = referencedComponents;
    }

    /// <summary>
    /// Shared empty instance, returned where no reference fan-out exists.
    /// </summary>
    public static readonly ReferenceRouting Empty = new(
        new Dictionary<(int, int), IReadOnlyList<AliasEndpoint>>(),
        Array.Empty<int>());
}

/// <summary>
/// One alias endpoint reachable via the reference graph from a given source. Carries the
/// alias entity id, the alias component id that points at a ref:: instance, and the leaf
/// ID remap (target leaf ID → alias leaf ID) used to remap values at fan-out time.
/// </summary>
public sealed class AliasEndpoint
{
    public int AliasEntity { get; }
    public int AliasComponent { get; }
    /// <summary>
    /// Target leaf id to alias leaf id; values whose leaf is absent from this map have no stated
    /// remap here.
    /// </summary>
    public IReadOnlyDictionary<int, int> LeafRemap { get; }
    public int TargetComponent { get; }

    /// <summary>True if the alias's binding path is &gt; 1 hop.</summary>
    public bool IsCompound { get; }

    public AliasEndpoint(
        int aliasEntity,
        int aliasComponent,
        IReadOnlyDictionary<int, int> leafRemap,
        int targetComponent,
        bool isCompound)
    {
        AliasEntity = aliasEntity;
        AliasComponent = aliasComponent;
        LeafRemap = leafRemap;
        TargetComponent = targetComponent;
        IsCompound = isCompound;
    }
}
