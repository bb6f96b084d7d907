using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Integer scalar literal.
/// </summary>
[MessagePackObject]
public sealed record LongLiteralExpr(
    [property: Key(0)] long Value) : PushdownExpr;
