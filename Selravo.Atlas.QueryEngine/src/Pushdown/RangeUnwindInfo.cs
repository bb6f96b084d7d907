using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.QueryEngine.Pushdown;

/// <summary>
/// Carried from the planner to the executor for a time-bounded link arc.
/// Identifies the per-link component that must be range-retrieved and the
/// pushdown request that should drive its time filter.
/// </summary>
public sealed record RangeUnwindInfo(
    string EntityVariable,
    string PropertyUri,
    int ComponentId,
    CompoundTypeDescriptor CompoundType,
    PushdownRequest Pushdown);
