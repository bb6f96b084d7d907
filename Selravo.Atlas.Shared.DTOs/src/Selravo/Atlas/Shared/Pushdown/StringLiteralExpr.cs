using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// String scalar literal.
/// </summary>
[MessagePackObject]
public sealed record StringLiteralExpr(
    [property: Key(0)] string Value) : PushdownExpr;
