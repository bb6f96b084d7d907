/*
 * Converts a query string into a flat list of tokens for the parser, always ending with an Eof
 * token. Tokenize resets the shared cursor `_position` and then loops: it skips whitespace, and
 * ReadNextToken picks a reader based on the current character. Each reader moves `_position` past
 * exactly what it consumed. Numbers followed by word characters are turned into String tokens, and
 * bare words that match reserved words become keyword tokens, ignoring case. Unknown characters, a
 * lone '!' and unclosed quotes throw QueryParseException with the character offset.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Selravo.Core.Query.Parsing;

/// <summary>
/// Tokenizes query strings into tokens for parsing.
/// </summary>
public sealed class QueryLexer
{
    /// <summary>
    /// Initializes a new instance of the <see cref="QueryLexer"/> class.
    /// </summary>
    /// <param name="input">The query string to tokenize.</param>
    public QueryLexer(string input)
    {
        // A null input is treated as empty, so Tokenize then returns only the Eof token.
        _input = input ?? string.Empty;
        _position = 0;
    }

    /// <summary>
    /// Tokenizes the input string into a list of tokens.
    /// </summary>
    /// <returns>A list of tokenized elements.</returns>
    public List<Token> Tokenize()
    {
        var tokens = new List<Token>();
        // Resetting the cursor here makes repeated calls on the same instance tokenize the whole
        // input again.
        _position = 0;

        while (_position < _input.Length)
        {
            SkipWhitespace();
            // Trailing whitespace can leave the cursor at the end, and ReadNextToken would
            // otherwise index past the input.
            if (_position >= _input.Length)
                break;

            var token = ReadNextToken();
            if (token != null)
                tokens.Add(token);
        }

        // Every reader stops at or before the input length, so Eof sits at the input length; for
        // "a b" it is at 3. The parser relies on this sentinel as its end marker.
        tokens.Add(new Token
        {
            Type = TokenType.Eof,
            Value = string.Empty,
            Position = _position,
            Length = 0
        });

        return tokens;
    }

    /// <summary>
    /// Precondition: `_position` is inside the input and on a non-whitespace character.
    /// </summary>
    private Token ReadNextToken()
    {
        var start = _position;
        var ch = _input[_position];

        switch (ch)
        {
            case '(':
                _position++;
                return CreateToken(TokenType.LeftParen, "(", start, 1);

            case ')':
                _position++;
                return CreateToken(TokenType.RightParen, ")", start, 1);

            case '[':
                _position++;
                return CreateToken(TokenType.LeftBracket, "[", start, 1);

            case ']':
                _position++;
                return CreateToken(TokenType.RightBracket, "]", start, 1);

            case ',':
                _position++;
                return CreateToken(TokenType.Comma, ",", start, 1);

            case ':':
                _position++;
                return CreateToken(TokenType.Colon, ":", start, 1);

            case '=':
                _position++;
                return CreateToken(TokenType.Equal, "=", start, 1);

            case '*':
            case '?':
                _position++;
                return CreateToken(TokenType.Wildcard, ch.ToString(), start, 1);

            case '-':
                // "-5" becomes the Number "-5", while "- 5" or "-x" give a separate Minus token.
                if (_position + 1 < _input.Length && char.IsDigit(_input[_position + 1]))
                {
                    return ReadNumber();
                }
                _position++;
                return CreateToken(TokenType.Minus, "-", start, 1);

            case '!':
                // Peek returns null at the end of input, so a trailing "!" falls through to the
                // exception.
                if (Peek() == '=')
                {
                    _position += 2;
                    return CreateToken(TokenType.NotEqual, "!=", start, 2);
                }
                throw new QueryParseException($"Unexpected character '!' at position {start}. Did you mean '!='?", start);

            case '>':
                if (Peek() == '=')
                {
                    _position += 2;
                    return CreateToken(TokenType.GreaterThanOrEqual, ">=", start, 2);
                }
                _position++;
                return CreateToken(TokenType.GreaterThan, ">", start, 1);

            case '<':
                if (Peek() == '=')
                {
                    _position += 2;
                    return CreateToken(TokenType.LessThanOrEqual, "<=", start, 2);
                }
                _position++;
                return CreateToken(TokenType.LessThan, "<", start, 1);

            case '"':
                return ReadQuotedString();

            default:
                if (char.IsDigit(ch))
                {
                    return ReadNumber();
                }
                // '.', '/' and '~' may start a word, so ".points" or "~/x" are read as
                // identifiers.
                if (char.IsLetter(ch) || ch == '_' || ch == '/' || ch == '~' || ch == '.')
                {
                    return ReadIdentifierOrKeyword();
                }
                throw new QueryParseException($"Unexpected character '{ch}' at position {start}", start);
        }
    }

    private Token ReadQuotedString()
    {
        var start = _position;
        _position++; // Skip opening quote

        var sb = new StringBuilder();
        var closed = false;
        while (_position < _input.Length)
        {
            var ch = _input[_position];
            // A backslash adds the next character as-is, so \" gives " and \\ gives \. A backslash
            // as the last character is added literally, and the quote is then reported as
            // unclosed.
            if (ch == '\\' && _position + 1 < _input.Length)
            {
                // Handle escape sequences
                _position++;
                var next = _input[_position];
                sb.Append(next);
                _position++;
            }
            else if (ch == '"')
            {
                _position++; // Skip closing quote
                closed = true;
                break;
            }
            else
            {
                sb.Append(ch);
                _position++;
            }
        }

        if (!closed)
            throw new QueryParseException($"Unclosed quoted string starting at position {start}", start);

        // Length spans the source text including quotes and escapes: `"a\"b"` yields the value
        // a"b, 3 characters, with Length 6. Only quoted tokens get IsQuoted true.
        return CreateToken(TokenType.String, sb.ToString(), start, _position - start, true);
    }

    /// <summary>
    /// Entered on a digit, or on '-' directly followed by a digit.
    /// </summary>
    private Token ReadNumber()
    {
        var start = _position;
        var sb = new StringBuilder();

        // Handle negative numbers
        if (_input[_position] == '-')
        {
            sb.Append('-');
            _position++;
        }

        // Read integer part
        while (_position < _input.Length && char.IsDigit(_input[_position]))
        {
            sb.Append(_input[_position]);
            _position++;
        }

        // Read decimal point and fractional part
        if (_position < _input.Length && _input[_position] == '.')
        {
            sb.Append('.');
            _position++;
            while (_position < _input.Length && char.IsDigit(_input[_position]))
            {
                sb.Append(_input[_position]);
                _position++;
            }
        }

        // Check if followed by identifier characters (e.g. "000.points" or "192-168-1-1").
        // If so, reclassify as a string so that dotted names and IP-like strings work correctly.
        if (_position < _input.Length && IsIdentifierContinuation(_input[_position]))
        {
            // This reuses the identifier rules, so "10-20" and "000.points" each become a single
            // String token.
            while (_position < _input.Length)
            {
                var c = _input[_position];
                // Letters, digits, underscores, and path separators: unconditionally part of word
                if (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '/' || c == '~')
                {
                    sb.Append(c);
                    _position++;
                }
                // Hyphen only when it connects like "192-168" or "machine-1" (not before a space or another hyphen)
                else if (c == '-' && _position + 1 < _input.Length &&
                         (char.IsLetterOrDigit(_input[_position + 1]) || _input[_position + 1] == '_'))
                {
                    sb.Append(c);
                    _position++;
                }
                else
                {
                    break;
                }
            }
            // The token is marked unquoted, so later stages still see it as bare text.
            return CreateToken(TokenType.String, sb.ToString(), start, _position - start, false);
        }

        return CreateToken(TokenType.Number, sb.ToString(), start, _position - start, false);
    }

    /// <summary>
    /// The hyphen lookahead reads `_input[_position + 1]`, so ch must be the character at
    /// `_position`.
    /// </summary>
    private bool IsIdentifierContinuation(char ch)
    {
        // Unconditional word-continuation characters
        if (char.IsLetter(ch) || ch == '_' || ch == '/' || ch == '~' || ch == '.')
            return true;
        // Hyphen only when it looks like part of a hostname/name (e.g. "192-168", "machine-1")
        // rather than an arithmetic expression (e.g. "5 - ")
        if (ch == '-' && _position + 1 < _input.Length)
        {
            return char.IsLetterOrDigit(_input[_position + 1]) || _input[_position + 1] == '_';
        }
        return false;
    }

    private Token ReadIdentifierOrKeyword()
    {
        var start = _position;
        var sb = new StringBuilder();

        while (_position < _input.Length)
        {
            var ch = _input[_position];
            // Dots are unconditionally part of a queryable key (e.g. 000.points, main.points)
            if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' || ch == '/' || ch == '~')
            {
                sb.Append(ch);
                _position++;
            }
            else if (ch == '-' && sb.Length > 0 && _position + 1 < _input.Length &&
                     (char.IsLetterOrDigit(_input[_position + 1]) || _input[_position + 1] == '_'))
            {
                // Allow hyphen in the middle of identifiers (e.g. device-1, node-srv-c)
                sb.Append(ch);
                _position++;
            }
            else
            {
                break;
            }
        }

        var value = sb.ToString();

        // Check if it's a reserved keyword
        var tokenType = ClassifyKeyword(value);
        return CreateToken(tokenType, value, start, _position - start, false);
    }

    private static TokenType ClassifyKeyword(string value)
    {
        // Matching ignores case, so "and" and "And" both give And; any other word stays a String.
        return value.ToUpperInvariant() switch
        {
            "AND" => TokenType.And,
            "OR" => TokenType.Or,
            "NOT" => TokenType.Not,
            "IN" => TokenType.In,
            "TO" => TokenType.To,
            "HAS" => TokenType.Has,
            "IS" => TokenType.Is,
            "ISNULL" => TokenType.IsNull,
            "NOTNULL" => TokenType.NotNull,
            "ISEMPTY" => TokenType.IsEmpty,
            "NOTEMPTY" => TokenType.NotEmpty,
            _ => TokenType.String
        };
    }

    private void SkipWhitespace()
    {
        while (_position < _input.Length && char.IsWhiteSpace(_input[_position]))
        {
            _position++;
        }
    }

    /// <summary>
    /// Looks one character past `_position` without moving the cursor.
    /// </summary>
    private char? Peek()
    {
        if (_position + 1 < _input.Length)
            return _input[_position + 1];
        return null;
    }

    private static Token CreateToken(TokenType type, string value, int position, int length, bool isQuoted = false)
    {
        return new Token
        {
            Type = type,
            Value = value,
            Position = position,
            Length = length,
            IsQuoted = isQuoted
        };
    }

    /// <summary>
    /// `_position` is the cursor that every reader reads and advances.
    /// </summary>
    private readonly string _input;
    private int _position;
}
