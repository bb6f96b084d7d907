namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Dependency graph over Atlas property components. Tracks which source components
/// each calc formula property reads from (inputs) and which calc properties read from each
/// source component (dependents). Both directions are built at load time.
/// </summary>
public sealed class PropertyDependencyIndex
{
    /// <summary>
    /// Calc component id to the source component ids it reads.
    /// </summary>
    private readonly IReadOnlyDictionary<int, IReadOnlyList<int>> _forward;
    /// <summary>
    /// Source component id to the calc component ids that read it.
    /// </summary>
    private readonly IReadOnlyDictionary<int, IReadOnlyList<int>> _inverse;
    private readonly IReadOnlyDictionary<int, CalcRouting> _routing;

    public PropertyDependencyIndex(
        IReadOnlyDictionary<int, IReadOnlyList<int>> forward,
        IReadOnlyDictionary<int, IReadOnlyList<int>> inverse,
        IReadOnlyDictionary<int, CalcRouting>? routing = null)
    {
        // Forward and inverse maps are stored as given; nothing here checks that one is the mirror
        // of the other.
        _forward = forward;
        _inverse = inverse;
        // Without routing data every component resolves to CalcRouting.Empty.
        _routing = routing ?? new Dictionary<int, CalcRouting>();
    }

    /// <summary>Source components this calc property reads. Empty if unknown component.</summary>
    public IReadOnlyList<int> GetInputs(int calcComponentId) =>
        _forward.TryGetValue(calcComponentId, out var list) ? list : Array.Empty<int>();

    /// <summary>Calc components that read this source component. Empty if none.</summary>
    public IReadOnlyList<int> GetDependents(int inputComponentId) =>
        _inverse.TryGetValue(inputComponentId, out var list) ? list : Array.Empty<int>();

    /// <summary>All calc property component IDs registered in this index.</summary>
    public IEnumerable<int> AllCalcComponents() => _forward.Keys;

    /// <summary>
    /// Routing data for a calc component's source-driven fan-out. Returns
    /// <see cref="CalcRouting.Empty"/> when the component has no scoped routing data —
    /// the caller falls back to a range scan.
    /// </summary>
    public CalcRouting GetCalcRouting(int calcComponentId) =>
        _routing.TryGetValue(calcComponentId, out var r) ? r : CalcRouting.Empty;
}

/// <summary>
/// Per-calc-component input declarations. Scoped calcs declare a (nodeType, relationType)
/// scope per input; strategy-backed calcs (and bare opaque formulas) declare none.
/// </summary>
public sealed class CalcRouting
{
    /// <summary>
    /// Strategy-trigger map: (sourceEntityId, sourceComponentId) → calc entities whose per-calc
    /// SourceWindowHash the source change flips (strategy refresh only). Present for BOTH scoped
    /// (multi-hop) and strategy-backed (direct) calcs — this is what retains the strategy-qualification
    /// audit signal for scoped calcs (see <c>AppendServices</c>).
    /// </summary>
    public IReadOnlyDictionary<(int sourceEntityId, int sourceComponentId), IReadOnlyList<int>> SourceToCalcEntities { get; }

    /// <summary>
    /// Fan-out scope map: calc entity id → the (anchor node type id, anchor relation type id) pairs
    /// whose subgraph carries its reading rows — the small fixed set of what the SUBGRAPH-entry
    /// trigger translation hands off to. Populated ONLY for scoped calcs; absent for strategy-backed
    /// calcs, which fan out by their own reading rows (<c>StrategyDependencyIndex</c> row-anchored
    /// rebuild). Entry metadata is versioned mutable state read at fan-in time.
    /// </summary>
    public IReadOnlyDictionary<int, IReadOnlyCollection<(int nodeTypeId, int relationTypeId)>> CalcEntityInputs { get; }

    public CalcRouting(
        IReadOnlyDictionary<(int, int), IReadOnlyList<int>> sourceToCalcEntities,
        IReadOnlyDictionary<int, IReadOnlyCollection<(int, int)>> calcEntityInputs)
    {
        // Both maps are held by reference without copying or validation.
        SourceToCalcEntities = sourceToCalcEntities;
        CalcEntityInputs = calcEntityInputs;
    }

    /// <summary>
    /// Shared sentinel; its dictionaries are empty and must not be mutated through a cast, since
    /// every caller without routing data receives this same instance.
    /// </summary>
    public static readonly CalcRouting Empty = new(
        new Dictionary<(int, int), IReadOnlyList<int>>(),
        new Dictionary<int, IReadOnlyCollection<(int, int)>>());
}
