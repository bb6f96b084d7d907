namespace Selravo.Core.Query.Parsing;

/// <summary>
/// Represents the type of a lexical token.
/// </summary>
public enum TokenType
{
    /// <summary>String literal or identifier.</summary>
    String,

    /// <summary>Numeric literal (integer or decimal).</summary>
    Number,

    // Keywords

    /// <summary>AND keyword.</summary>
    And,

    /// <summary>OR keyword.</summary>
    Or,

    /// <summary>NOT keyword.</summary>
    Not,

    /// <summary>IN keyword.</summary>
    In,

    /// <summary>TO keyword.</summary>
    To,

    /// <summary>HAS keyword.</summary>
    Has,

    /// <summary>IS keyword.</summary>
    Is,

    /// <summary>IsNull keyword.</summary>
    IsNull,

    /// <summary>NotNull keyword.</summary>
    NotNull,

    /// <summary>IsEmpty keyword.</summary>
    IsEmpty,

    /// <summary>NotEmpty keyword.</summary>
    NotEmpty,

    // Operators

    /// <summary>Colon for field-value separator.</summary>
    Colon,

    /// <summary>Equal sign (==).</summary>
    Equal,

    /// <summary>Not equal (!=).</summary>
    NotEqual,

    /// <summary>Greater than (&gt;).</summary>
    GreaterThan,

    /// <summary>Greater than or equal (&gt;=).</summary>
    GreaterThanOrEqual,

    /// <summary>Less than (&lt;).</summary>
    LessThan,

    /// <summary>Less than or equal (&lt;=).</summary>
    LessThanOrEqual,

    /// <summary>Minus for negation prefix.</summary>
    Minus,

    // Delimiters

    /// <summary>Left parenthesis.</summary>
    LeftParen,

    /// <summary>Right parenthesis.</summary>
    RightParen,

    /// <summary>Left bracket for dictionary access.</summary>
    LeftBracket,

    /// <summary>Right bracket for dictionary access.</summary>
    RightBracket,

    /// <summary>Comma for value separation.</summary>
    Comma,

    /// <summary>Wildcard operator (*).</summary>
    Wildcard,

    /// <summary>End of input.</summary>
    Eof
}
