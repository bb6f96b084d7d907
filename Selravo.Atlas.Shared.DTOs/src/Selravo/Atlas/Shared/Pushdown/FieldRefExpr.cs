using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Reference to a field by its path segments, e.g. <c>["Timestamp"]</c>.
/// </summary>
[MessagePackObject]
public sealed record FieldRefExpr(
    [property: Key(0)] IReadOnlyList<string> Path) : PushdownExpr
{
    /// <summary>
    /// Compares the path segment by segment, not the list reference.
    /// </summary>
    public bool Equals(FieldRefExpr? other) =>
        other is not null && PushdownEquality.SequenceEqual(Path, other.Path);

    public override int GetHashCode() => PushdownEquality.HashSequence(Path, typeof(FieldRefExpr));
}
