using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Conjunction: true when every child is true.
/// </summary>
[MessagePackObject]
public sealed record AndPredicate(
    [property: Key(0)] IReadOnlyList<PushdownPredicate> Children) : PushdownPredicate
{
    /// <summary>
    /// Compares the children in order, not the list reference.
    /// </summary>
    public bool Equals(AndPredicate? other) =>
        other is not null && PushdownEquality.SequenceEqual(Children, other.Children);

    public override int GetHashCode() => PushdownEquality.HashSequence(Children, typeof(AndPredicate));
}
