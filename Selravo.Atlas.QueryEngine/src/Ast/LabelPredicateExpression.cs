/*
 * Operand paired with label names; record equality uses the list's Equals.
 */
using System.Collections.Generic;

namespace Selravo.Atlas.QueryEngine.Ast;

public sealed record LabelPredicateExpression(CypherExpression Operand, IReadOnlyList<string> Labels) : CypherExpression;
