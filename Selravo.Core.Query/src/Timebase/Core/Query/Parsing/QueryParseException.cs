using System;

namespace Selravo.Core.Query.Parsing;

/// <summary>
/// Exception thrown when query parsing fails due to syntax errors.
/// </summary>
public class QueryParseException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="QueryParseException"/> class.
    /// </summary>
    public QueryParseException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryParseException"/> class.
    /// </summary>
    public QueryParseException(string message, int position) : base(message)
    {
        // The offset is zero-based into the query text. The message-only and inner-exception
        // constructors leave it null.
        Position = position;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryParseException"/> class.
    /// </summary>
    public QueryParseException(string message, Token token) : base(message)
    {
        Token = token;
        // The position is copied from the token, so callers can always read Position no matter
        // which constructor was used.
        Position = token.Position;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryParseException"/> class.
    /// </summary>
    public QueryParseException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Gets the position in the input where the error occurred, if known.
    /// </summary>
    public int? Position { get; }

    /// <summary>
    /// Gets the problematic token, if available.
    /// </summary>
    public Token? Token { get; }
}
