using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Comparison of two operands, at least one of them a <see cref="FieldRefExpr"/>.
/// </summary>
[MessagePackObject]
public sealed record ComparePredicate(
    [property: Key(0)] PushdownCompareOp Op,
    [property: Key(1)] PushdownExpr Left,
    [property: Key(2)] PushdownExpr Right) : PushdownPredicate;
