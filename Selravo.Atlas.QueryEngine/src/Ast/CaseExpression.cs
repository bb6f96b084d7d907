/*
 * Syntax node for a case expression: optional Subject, ordered When/Then pairs, optional Else.
 */
using System.Collections.Generic;

namespace Selravo.Atlas.QueryEngine.Ast;

public sealed record CaseExpression(
    CypherExpression? Subject,
    IReadOnlyList<(CypherExpression When, CypherExpression Then)> Alternatives,
    CypherExpression? Else) : CypherExpression;
