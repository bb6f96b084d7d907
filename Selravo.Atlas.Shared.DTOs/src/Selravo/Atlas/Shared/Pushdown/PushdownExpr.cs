using MessagePack;

namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Operand of a pushdown comparison: a field reference or a scalar literal. The union tags fix
/// the wire form, so existing tags must not be renumbered.
/// </summary>
[Union(0, typeof(FieldRefExpr))]
[Union(1, typeof(DoubleLiteralExpr))]
[Union(2, typeof(LongLiteralExpr))]
[Union(3, typeof(StringLiteralExpr))]
[Union(4, typeof(BoolLiteralExpr))]
[Union(5, typeof(DateTimeLiteralExpr))]
[Union(6, typeof(NullLiteralExpr))]
public abstract record PushdownExpr;
