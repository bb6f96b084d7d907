/*
 * Variable and property are fixed names; only the timestamp is an expression.
 */
namespace Selravo.Atlas.QueryEngine.Ast;

public sealed record ValueAtExpression(string EntityVariable, string PropertyName, CypherExpression TimestampExpression) : CypherExpression;
