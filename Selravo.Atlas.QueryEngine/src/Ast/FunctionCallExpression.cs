/*
 * Named call node holding ordered arguments; Distinct is false unless given.
 */
using System.Collections.Generic;

namespace Selravo.Atlas.QueryEngine.Ast;

public sealed record FunctionCallExpression(string FunctionName, IReadOnlyList<CypherExpression> Arguments, bool Distinct = false) : CypherExpression;
