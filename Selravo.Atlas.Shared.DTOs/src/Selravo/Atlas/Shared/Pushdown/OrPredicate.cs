using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Disjunction: true when any child is true.
/// </summary>
[MessagePackObject]
public sealed record OrPredicate(
    [property: Key(0)] IReadOnlyList<PushdownPredicate> Children) : PushdownPredicate
{
    /// <summary>
    /// Compares the children in order, not the list reference.
    /// </summary>
    public bool Equals(OrPredicate? other) =>
        other is not null && PushdownEquality.SequenceEqual(Children, other.Children);

    public override int GetHashCode() => PushdownEquality.HashSequence(Children, typeof(OrPredicate));
}
