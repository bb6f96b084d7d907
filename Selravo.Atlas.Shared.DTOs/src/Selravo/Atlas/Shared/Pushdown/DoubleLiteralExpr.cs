using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Floating-point scalar literal.
/// </summary>
[MessagePackObject]
public sealed record DoubleLiteralExpr(
    [property: Key(0)] double Value) : PushdownExpr;
