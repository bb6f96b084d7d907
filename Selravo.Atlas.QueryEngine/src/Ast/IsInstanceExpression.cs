/*
 * Expression node wrapping exactly one operand, with record value equality.
 */
namespace Selravo.Atlas.QueryEngine.Ast;

public sealed record IsInstanceExpression(CypherExpression Operand) : CypherExpression;
