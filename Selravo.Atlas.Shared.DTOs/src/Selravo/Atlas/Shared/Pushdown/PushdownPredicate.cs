using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Node of a pushed-down predicate tree. The union tags fix the wire form, so existing tags must
/// not be renumbered.
/// </summary>
[Union(0, typeof(AndPredicate))]
[Union(1, typeof(OrPredicate))]
[Union(2, typeof(NotPredicate))]
[Union(3, typeof(ComparePredicate))]
public abstract record PushdownPredicate;
