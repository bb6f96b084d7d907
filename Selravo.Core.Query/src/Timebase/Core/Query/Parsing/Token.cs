using System;

namespace Selravo.Core.Query.Parsing;

/// <summary>
/// Represents a single token in a tokenized query string.
/// </summary>
public sealed class Token
{
    /// <summary>
    /// Gets the token type (e.g. String, Number, Colon).
    /// </summary>
    public required TokenType Type { get; init; }

    /// <summary>
    /// Gets the literal token value as it appears in the source string.
    /// </summary>
    public required string Value { get; init; }

    /// <summary>
    /// Gets the starting position of this token in the source string.
    /// </summary>
    public required int Position { get; init; }

    /// <summary>
    /// Gets the length of this token in the source string.
    /// </summary>
    public required int Length { get; init; }

    /// <summary>
    /// Gets a value indicating whether this token was explicitly quoted in the source.
    /// </summary>
    public bool IsQuoted { get; init; }

    /// <summary>
    /// Returns a string representation of this token.
    /// </summary>
    /// <returns>A human-readable description of the token.</returns>
    public override string ToString() => $"{Type}[{Value}] at {Position}";
}
