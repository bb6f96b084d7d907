using System.Collections.Generic;

namespace Selravo.Core.Query.Parsing;

/// <summary>
/// Base class for all query AST node types.
/// </summary>
public abstract class QueryNode
{
    /// <summary>
    /// Initializes a new instance of the <see cref="QueryNode"/> class.
    /// </summary>
    protected QueryNode()
    {
    }
}

/// <summary>
/// Represents a binary operator combining two query expressions (AND, OR).
/// </summary>
public sealed class BinaryOpNode : QueryNode
{
    /// <summary>
    /// Gets the left operand of the binary operation.
    /// </summary>
    public required QueryNode Left { get; init; }

    /// <summary>
    /// Gets the right operand of the binary operation.
    /// </summary>
    public required QueryNode Right { get; init; }

    /// <summary>
    /// Gets the binary operator (AND, OR).
    /// </summary>
    public required BinaryOperator Operator { get; init; }
}

/// <summary>
/// Represents a unary operator applied to an operand (NOT).
/// </summary>
public sealed class UnaryOpNode : QueryNode
{
    /// <summary>
    /// Gets the operand of the unary operation.
    /// </summary>
    public required QueryNode Operand { get; init; }

    /// <summary>
    /// Gets the unary operator (NOT).
    /// </summary>
    public required UnaryOperator Operator { get; init; }
}

/// <summary>
/// Represents a field-based query expression (e.g. Device:ABC123).
/// </summary>
public sealed class FieldQueryNode : QueryNode
{
    /// <summary>
    /// Gets the field name to query.
    /// </summary>
    public required string FieldName { get; init; }

    /// <summary>
    /// Gets the optional dictionary key (e.g., "host" in "Tags[host]:server1").
    /// </summary>
    public string? DictionaryKey { get; init; }

    /// <summary>
    /// Gets the comparison operator.
    /// </summary>
    public required ComparisonOperator Operator { get; init; }

    /// <summary>
    /// Gets the value to compare against.
    /// May be string, datetime, or other primitive types.
    /// Can be null for IS NULL and IS EMPTY operators.
    /// </summary>
    public object? Value { get; init; }

    /// <summary>
    /// Gets a value indicating whether this field query contains wildcard characters.
    /// </summary>
    public bool HasWildcard { get; init; }

    /// <summary>
    /// Gets the wildcard pattern if HasWildcard is true.
    /// Contains the pattern as typed (case-sensitive).
    /// </summary>
    public string? WildcardPattern { get; init; }

    /// <summary>
    /// Gets a value indicating whether this comparison was explicitly quoted.
    /// </summary>
    public bool IsQuoted { get; init; }

    /// <summary>
    /// Gets a value indicating whether the comparison used colon syntax.
    /// </summary>
    public bool UseColonSemantics { get; init; }

    /// <summary>
    /// Gets the original unchecked value string from parsing.
    /// </summary>
    public string? OriginalValueString { get; init; }
}

/// <summary>
/// Represents a free-text search query across indexed fields without field specification.
/// </summary>
public sealed class FreeTextNode : QueryNode
{
    /// <summary>
    /// Gets the search term (may contain wildcards).
    /// </summary>
    public required string Term { get; init; }

    /// <summary>
    /// Gets a value indicating whether this term contains wildcard characters.
    /// </summary>
    public bool HasWildcard { get; init; }
}

/// <summary>
/// Represents an IN list query (e.g., Priority IN (HIGH,CRITICAL,URGENT)).
/// </summary>
public sealed class InListNode : QueryNode
{
    /// <summary>
    /// Gets the field name.
    /// </summary>
    public required string FieldName { get; init; }

    /// <summary>
    /// Gets the optional dictionary key (e.g., "host" in "Tags[host] IN (a,b)").
    /// </summary>
    public string? DictionaryKey { get; init; }

    /// <summary>
    /// Gets the values to match against.
    /// </summary>
    public required IReadOnlyList<object> Values { get; init; }
}
