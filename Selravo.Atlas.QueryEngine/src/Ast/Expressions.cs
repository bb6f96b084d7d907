/*
 * Immutable syntax-tree nodes for comparison, boolean, null-test, string-match, membership and
 * arithmetic expressions, each deriving from CypherExpression and holding its operands as
 * positional properties, so nodes nest into trees and compare by value.
 */
namespace Selravo.Atlas.QueryEngine.Ast;

/// <summary>
/// One record covers every comparison; the ComparisonOp value selects which.
/// </summary>
public sealed record ComparisonExpression(CypherExpression Left, ComparisonOp Op, CypherExpression Right) : CypherExpression;
public sealed record AndExpression(CypherExpression Left, CypherExpression Right) : CypherExpression;
public sealed record OrExpression(CypherExpression Left, CypherExpression Right) : CypherExpression;
public sealed record NotExpression(CypherExpression Operand) : CypherExpression;
public sealed record IsNullExpression(CypherExpression Operand) : CypherExpression;
public sealed record IsNotNullExpression(CypherExpression Operand) : CypherExpression;
public sealed record StartsWithExpression(CypherExpression Value, CypherExpression Pattern) : CypherExpression;
public sealed record EndsWithExpression(CypherExpression Value, CypherExpression Pattern) : CypherExpression;
public sealed record ContainsExpression(CypherExpression Value, CypherExpression Pattern) : CypherExpression;
/// <summary>
/// List is itself an expression, not a fixed collection.
/// </summary>
public sealed record InExpression(CypherExpression Value, CypherExpression List) : CypherExpression;
public sealed record ArithmeticExpression(CypherExpression Left, ArithmeticOp Op, CypherExpression Right) : CypherExpression;
