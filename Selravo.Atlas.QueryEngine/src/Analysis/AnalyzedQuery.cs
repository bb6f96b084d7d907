/*
 * Pairs a query tree with its variable bindings keyed by name and its ordered return column names.
 */
using System.Collections.Generic;
using Selravo.Atlas.QueryEngine.Ast;

namespace Selravo.Atlas.QueryEngine.Analysis;

public sealed record AnalyzedQuery(
    CypherNode Query,
    IReadOnlyDictionary<string,VariableBinding> Variables,
    IReadOnlyList<string> ReturnColumns);
