/*
 * Defines the immutable record types of a Cypher query syntax tree, all rooted at CypherNode. A
 * CypherQuery holds an ordered clause list, and a UnionQuery holds branch queries plus an All
 * flag. Expressions nest through their fields. Record equality compares list fields by reference,
 * so two nodes holding separate but equal lists are not equal.
 */
using System.Collections.Generic;
namespace Selravo.Atlas.QueryEngine.Ast;

// ──────────────────────────────────────────────────────
// Base
// ──────────────────────────────────────────────────────

public abstract record CypherNode;

// ──────────────────────────────────────────────────────
// Query (top-level)
// ──────────────────────────────────────────────────────

public sealed record CypherQuery(
    IReadOnlyList<CypherClause> Clauses) : CypherNode;

/// <summary>A Cypher UNION [ALL] query combining multiple read subqueries.</summary>
public sealed record UnionQuery(
    IReadOnlyList<CypherQuery> Branches,
    bool All) : CypherNode;

// ──────────────────────────────────────────────────────
// Clauses
// ──────────────────────────────────────────────────────

/// <summary>Sort item for ORDER BY.</summary>
public sealed record SortItem(
    CypherExpression Expression,
    bool Ascending = true) : CypherNode;

/// <summary>RETURN item with optional alias.</summary>
public sealed record ReturnItem(
    CypherExpression Expression,
    string? Alias) : CypherNode;

/// <summary>CALL { ... } subquery clause with importing WITH and YIELD/RETURN.</summary>
public sealed record CallSubqueryClause(
    IReadOnlyList<string> ImportedVariables,
    CypherQuery InnerQuery,
    IReadOnlyList<string> ExportAliases) : CypherClause;

// ──────────────────────────────────────────────────────
// Expressions
// ──────────────────────────────────────────────────────

public abstract record CypherExpression : CypherNode;

/// <summary>
/// Value is typed object?, so a null literal is allowed and no value type is enforced here.
/// </summary>
public sealed record LiteralExpression(object? Value) : CypherExpression;

/// <summary>
/// Elements may be any expression, including further ListExpression instances for nested lists.
/// </summary>
public sealed record ListExpression(
    IReadOnlyList<CypherExpression> Elements) : CypherExpression;

public sealed record ParameterExpression(string Name) : CypherExpression;

public sealed record VariableExpression(string Name) : CypherExpression;

/// <summary>
/// Object can be any expression, so a.b.c nests as
/// PropertyAccessExpression(PropertyAccessExpression(VariableExpression("a"), "b"), "c").
/// </summary>
public sealed record PropertyAccessExpression(
    CypherExpression Object,
    string PropertyName) : CypherExpression;
