namespace Selravo.Core.Query.Parsing;

/// <summary>
/// Unary operators for negation.
/// </summary>
public enum UnaryOperator
{
    /// <summary>Logical NOT (negation).</summary>
    Not
}
