namespace Selravo.Core.Query.Parsing;

/// <summary>
/// Comparison operators for field comparisons.
/// </summary>
public enum ComparisonOperator
{
    /// <summary>Equality (==).</summary>
    Equal,

    /// <summary>Inequality (!=).</summary>
    NotEqual,

    /// <summary>Greater than (&gt;).</summary>
    GreaterThan,

    /// <summary>Greater than or equal (&gt;=).</summary>
    GreaterThanOrEqual,

    /// <summary>Less than (&lt;).</summary>
    LessThan,

    /// <summary>Less than or equal (&lt;=).</summary>
    LessThanOrEqual,

    /// <summary>String contains (:*value*).</summary>
    Contains,

    /// <summary>Is null (IsNull).</summary>
    IsNull,

    /// <summary>Is not null (!IsNull).</summary>
    IsNotNull,

    /// <summary>Is empty (IsEmpty).</summary>
    IsEmpty,

    /// <summary>Is not empty (!IsEmpty).</summary>
    IsNotEmpty,

    /// <summary>Has value (Has).</summary>
    HasValue
}
