using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Boolean scalar literal.
/// </summary>
[MessagePackObject]
public sealed record BoolLiteralExpr(
    [property: Key(0)] bool Value) : PushdownExpr;

/// <summary>
/// DateTime scalar literal carried as raw <see cref="System.DateTime.Ticks"/>.
/// Carrying the ticks keeps this wire type free of any datetime-handling
/// concern; the consumer reconstructs the <c>DateTime</c> and applies its own
/// offset/kind policy.
/// </summary>
[MessagePackObject]
public sealed record DateTimeLiteralExpr(
    [property: Key(0)] long Ticks) : PushdownExpr;

/// <summary>
/// Null literal. A bare record with no members and a parameterless
/// constructor.
/// </summary>
[MessagePackObject]
public sealed record NullLiteralExpr : PushdownExpr;
