namespace Selravo.Core.Query.Parsing;

/// <summary>
/// Binary operators for combining expressions.
/// </summary>
public enum BinaryOperator
{
    /// <summary>Logical AND.</summary>
    And,

    /// <summary>Logical OR.</summary>
    Or
}
