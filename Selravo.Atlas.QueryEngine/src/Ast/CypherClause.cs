using System;
using System.Collections.Generic;
using Selravo.Atlas.QueryEngine.Pushdown;

namespace Selravo.Atlas.QueryEngine.Ast;

/// <summary>
/// Base type for clause nodes: <c>MATCH</c>, <c>WHERE</c>, <c>RETURN</c>, <c>WITH</c>,
/// <c>ORDER BY</c>, <c>SKIP</c>, <c>LIMIT</c>.
/// </summary>
public abstract record CypherClause : CypherNode;

/// <summary>
/// Clause capturing one or more <see cref="PatternPath"/> shapes plus an optional-match flag,
/// where true marks <c>OPTIONAL MATCH</c> for left-join semantics during binding.
/// </summary>
public sealed record MatchClause(
    IReadOnlyList<PatternPath> Patterns,
    bool IsOptional = false
) : CypherClause;

/// <summary>
/// <c>WHERE</c> clause capturing a single predicate expression evaluated per binding;
/// rows failing the predicate are dropped during execution.
/// </summary>
public sealed record WhereClause(
    CypherExpression Predicate
) : CypherClause;

/// <summary>
/// <c>RETURN</c> clause capturing the projected items, with a distinct flag controlling
/// duplicate-row suppression in the final output stream.
/// </summary>
public sealed record ReturnClause(
    IReadOnlyList<ReturnItem> Items,
    bool Distinct = false
) : CypherClause;

/// <summary>
/// <c>WITH</c> clause capturing projected items plus optional filter and distinct flag for
/// mid-pipeline projections; the query's internal binding scope resets to the projected names.
/// </summary>
public sealed record WithClause(
    IReadOnlyList<ReturnItem> Items,
    WhereClause? Where = null,
    bool Distinct = false
) : CypherClause;

/// <summary>
/// <c>ORDER BY</c> clause carrying one or more <see cref="SortItem"/>s; sort keys are evaluated
/// against the binding stream.
/// </summary>
public sealed record OrderByClause(IReadOnlyList<SortItem> Items) : CypherClause;

/// <summary>
/// <c>SKIP</c> clause with an integer <see cref="CypherExpression"/>; discards the first N
/// bindings after sorting and before the <c>LIMIT</c> takes effect.
/// </summary>
public sealed record SkipClause(CypherExpression Count) : CypherClause;

/// <summary>
/// <c>LIMIT</c> clause with an integer <see cref="CypherExpression"/>; truncates the final
/// binding stream to at most N rows after sort + skip.
/// </summary>
public sealed record LimitClause(CypherExpression Count) : CypherClause;

/// <summary>
/// <c>UNWIND</c> clause paired with an optional <see cref="RangeUnwindInfo"/>; when the expression
/// is a compound-property range, the pushdown info lets the cortex materialise filter/sort/limit.
/// </summary>
public sealed record UnwindClause(
    CypherExpression List,
    string Variable,
    RangeUnwindInfo? RangeInfo = null
) : CypherClause;
