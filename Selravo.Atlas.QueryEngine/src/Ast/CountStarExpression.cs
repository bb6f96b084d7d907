/*
 * Node with no members, so any two instances compare equal.
 */
namespace Selravo.Atlas.QueryEngine.Ast;

public sealed record CountStarExpression : CypherExpression;
