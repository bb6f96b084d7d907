/*
 * Both value and pattern are expressions, so neither must be literal.
 */
namespace Selravo.Atlas.QueryEngine.Ast;

public sealed record RegexExpression(CypherExpression Value, CypherExpression Pattern) : CypherExpression;
