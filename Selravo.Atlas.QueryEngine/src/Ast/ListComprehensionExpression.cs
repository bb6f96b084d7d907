/*
 * Expression node binding a variable over a list, with a predicate and a projection that may each
 * be null.
 */
using System;
using System.Collections.Generic;

namespace Selravo.Atlas.QueryEngine.Ast;

public sealed record ListComprehensionExpression(
    string Variable,
    CypherExpression List,
    CypherExpression? Predicate,
    CypherExpression? Projection) : CypherExpression;
