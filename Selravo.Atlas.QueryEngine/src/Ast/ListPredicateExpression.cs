/*
 * Expression node holding a kind, a variable, a list and a predicate, which, unlike the others,
 * cannot be null.
 */
using System;
using System.Collections.Generic;

namespace Selravo.Atlas.QueryEngine.Ast;

public sealed record ListPredicateExpression(
    ListPredicateKind Kind,
    string Variable,
    CypherExpression List,
    CypherExpression Predicate) : CypherExpression;
