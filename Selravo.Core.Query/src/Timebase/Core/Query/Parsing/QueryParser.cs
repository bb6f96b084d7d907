using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selravo.Core.Query.Metadata;

namespace Selravo.Core.Query.Parsing;

/// <summary>
/// Parses tokenized query strings into an Abstract Syntax Tree (AST).
/// Implements recursive descent parsing with operator precedence.
/// </summary>
public sealed class QueryParser<T>
{
    private readonly List<Token> _tokens;
    private readonly QueryTypeMetadata<T> _metadata;
    private int _position;

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryParser{T}"/> class.
    /// </summary>
    /// <param name="tokens">The tokens to parse.</param>
    /// <param name="metadata">The query metadata for field validation.</param>
    public QueryParser(List<Token> tokens, QueryTypeMetadata<T> metadata)
    {
        _tokens = tokens;
        _metadata = metadata;
        _position = 0;
    }

    /// <summary>
    /// Parses the tokens into an AST.
    /// </summary>
    /// <returns>The root query node, or null if the query was empty.</returns>
    public QueryNode? Parse()
    {
        // An empty or whitespace-only query lexes to just Eof and parses to null rather than
        // throwing.
        if (_tokens.Count == 0 || (_tokens.Count == 1 && _tokens[0].Type == TokenType.Eof))
            return null;

        var result = ParseOrExpression();

        // Both expression loops stop at ')', so an unmatched ')' at the top level is reported
        // here.
        if (!IsAtEnd())
        {
            throw new QueryParseException($"Unexpected token: {Current().Value}", Current());
        }

        return result;
    }

    private QueryNode ParseOrExpression()
    {
        var left = ParseAndExpression();

        while (Match(TokenType.Or))
        {
            Consume(TokenType.Or);
            // A trailing OR is tolerated: "a OR" parses as just "a".
            if (IsAtEnd())
                break;

            var right = ParseAndExpression();
            left = new BinaryOpNode { Left = left, Right = right, Operator = BinaryOperator.Or };
        }

        return left;
    }

    private QueryNode ParseAndExpression()
    {
        var left = ParseUnaryExpression();

        // Adjacent terms with no operator are joined by AND, and AND binds tighter than OR. For
        // example, "a b OR c" is (a AND b) OR c. Chains group to the left.
        while (!IsAtEnd() && !Match(TokenType.Or) && !Match(TokenType.RightParen))
        {
            // Handle explicit AND operator (optional)
            if (Match(TokenType.And))
            {
                Consume(TokenType.And);
            }

            // Check if we've reached a terminator after consuming optional/explicit AND
            if (IsAtEnd() || Match(TokenType.Or) || Match(TokenType.RightParen))
                break;

            var right = ParseUnaryExpression();
            left = new BinaryOpNode { Left = left, Right = right, Operator = BinaryOperator.And };
        }

        return left;
    }

    private QueryNode ParseUnaryExpression()
    {
        if (Match(TokenType.Not))
        {
            Consume(TokenType.Not);
            // NOT and minus recurse, so "NOT NOT a" or "--a" nests two NOT nodes.
            var operand = ParseUnaryExpression();
            return new UnaryOpNode { Operand = operand, Operator = UnaryOperator.Not };
        }

        // Handle minus as NOT shortcut
        if (Match(TokenType.Minus))
        {
            // The lexer already folds "-5" into a Number, so that text is free text, not NOT 5.
            Consume(TokenType.Minus);
            var operand = ParseUnaryExpression();
            return new UnaryOpNode { Operand = operand, Operator = UnaryOperator.Not };
        }

        return ParsePrimaryExpression();
    }

    private QueryNode ParsePrimaryExpression()
    {
        // Parenthesized expression
        if (Match(TokenType.LeftParen))
        {
            Consume(TokenType.LeftParen);
            var expr = ParseOrExpression();
            // A missing ')' at the end of the input fails with "Unexpected end of input", which
            // has no position.
            Consume(TokenType.RightParen);
            return expr;
        }

        // Special keywords must be checked before IsLiteralToken
        // otherwise they'd be treated as free text
        // Check for IS keyword for queryable alias matching
        if (Match(TokenType.Is))
        {
            return ParseIsExpression();
        }

        // Check for HAS keyword for dictionary key existence
        if (Match(TokenType.Has))
        {
            return ParseHasExpression();
        }

        // Check for ISNULL keyword
        if (Match(TokenType.IsNull))
        {
            return ParseNullCheckExpression(ComparisonOperator.IsNull);
        }

        // Check for NOTNULL keyword
        if (Match(TokenType.NotNull))
        {
            return ParseNullCheckExpression(ComparisonOperator.IsNotNull);
        }

        // Check for ISEMPTY keyword
        if (Match(TokenType.IsEmpty))
        {
            return ParseEmptyCheckExpression(ComparisonOperator.IsEmpty);
        }

        // Check for NOTEMPTY keyword
        if (Match(TokenType.NotEmpty))
        {
            return ParseEmptyCheckExpression(ComparisonOperator.IsNotEmpty);
        }

        // Field query (field:value or field[key]:value or field = value) after keywords
        if (Match(TokenType.String))
        {
            return ParseFieldQueryOrFreeText();
        }

        // Numbers as free text when not part of field:value
        if (Match(TokenType.Number))
        {
            // Bare numbers, including negative ones, become free text unchanged.
            var numToken = Consume(TokenType.Number);
            return new FreeTextNode { Term = numToken.Value };
        }

        throw new QueryParseException($"Unexpected token: {Current().Type}", Current());
    }

    private QueryNode ParseIsExpression()
    {
        Consume(TokenType.Is);
        // These keywords need a colon right after them, as in "IS:warn". "IS warn" fails with
        // "Expected Colon".
        Consume(TokenType.Colon);

        var aliasToken = Consume(TokenType.String);
        var alias = aliasToken.Value;

        // Look up the alias
        var aliasResult = _metadata.GetAlias(alias);
        if (aliasResult == null)
            throw new QueryParseException($"Unknown alias: '{alias}'", aliasToken);

        // The field name comes from the alias metadata, not from the query text.
        var (field, aliasMeta) = aliasResult.Value;

        // An alias with a null value maps to an IsNull check
        if (aliasMeta.Value == null)
        {
            return new FieldQueryNode
            {
                FieldName = field.FieldName,
                Operator = ComparisonOperator.IsNull,
                Value = null
            };
        }

        return new FieldQueryNode
        {
            FieldName = field.FieldName,
            Operator = ComparisonOperator.Equal,
            Value = aliasMeta.Value
        };
    }

    private QueryNode ParseHasExpression()
    {
        Consume(TokenType.Has);
        Consume(TokenType.Colon);

        // The field name is not checked against metadata here.
        var fieldToken = Consume(TokenType.String);
        var fieldName = fieldToken.Value;

        // Optional dictionary key: field[key]
        string? dictKey = null;
        if (Match(TokenType.LeftBracket))
        {
            Consume(TokenType.LeftBracket);
            // The key may be a Number token, so "Tags[0]" is accepted.
            var keyToken = ConsumeAny(TokenType.String, TokenType.Number);
            dictKey = keyToken.Value;
            Consume(TokenType.RightBracket);
        }

        return new FieldQueryNode
        {
            FieldName = fieldName,
            DictionaryKey = dictKey,
            Operator = ComparisonOperator.HasValue,
            Value = null
        };
    }

    private QueryNode ParseNullCheckExpression(ComparisonOperator op)
    {
        // The caller has already matched the keyword, so an untyped Consume lets one method serve
        // both ISNULL and NOTNULL.
        Consume();
        Consume(TokenType.Colon);

        var fieldToken = Consume(TokenType.String);
        var fieldName = fieldToken.Value;

        return new FieldQueryNode
        {
            FieldName = fieldName,
            Operator = op,
            Value = null
        };
    }

    private QueryNode ParseEmptyCheckExpression(ComparisonOperator op)
    {
        Consume();
        Consume(TokenType.Colon);

        var fieldToken = Consume(TokenType.String);
        var fieldName = fieldToken.Value;

        return new FieldQueryNode
        {
            FieldName = fieldName,
            Operator = op,
            Value = null
        };
    }

    private QueryNode ParseFieldQueryOrFreeText()
    {
        var firstToken = Consume(TokenType.String);
        var firstValue = firstToken.Value;

        // Check for dictionary key syntax: field[key] or field[key]:value
        string? dictKey = null;
        if (Match(TokenType.LeftBracket))
        {
            Consume(TokenType.LeftBracket);
            var keyToken = ConsumeAny(TokenType.String, TokenType.Number);
            dictKey = keyToken.Value;
            Consume(TokenType.RightBracket);
        }

        // Check for IN operator
        if (Match(TokenType.In))
        {
            return ParseInList(firstValue, dictKey);
        }

        // Check if this is a comparison operator (colon = equal, or explicit operators)
        // Colon can also indicate a dictionary key has been consumed: field[key]:value
        if (Match(TokenType.Colon, TokenType.Equal, TokenType.NotEqual,
            TokenType.GreaterThan, TokenType.GreaterThanOrEqual,
            TokenType.LessThan, TokenType.LessThanOrEqual))
        {
            return ParseFieldComparison(firstValue, dictKey);
        }

        // Otherwise, free-text field search
        return ParseFreeTextWithPossibleWildcards(firstValue);
    }

    private QueryNode ParseFieldComparison(string fieldName, string? dictKey)
    {
        // Consume the operator token explicitly
        var operatorToken = Consume();
        // Only colon syntax gets the alias and Contains handling below; '=' always stays an exact
        // Equal.
        var isColonSemantics = operatorToken.Type == TokenType.Colon;

        // Determine comparison operator first (before checking aliases)
        var op = operatorToken.Type switch
        {
            TokenType.Colon => ComparisonOperator.Equal, // Default to Equal, will change to Contains below
            TokenType.Equal => ComparisonOperator.Equal,
            TokenType.NotEqual => ComparisonOperator.NotEqual,
            TokenType.GreaterThan => ComparisonOperator.GreaterThan,
            TokenType.GreaterThanOrEqual => ComparisonOperator.GreaterThanOrEqual,
            TokenType.LessThan => ComparisonOperator.LessThan,
            TokenType.LessThanOrEqual => ComparisonOperator.LessThanOrEqual,
            _ => throw new QueryParseException($"Unexpected operator: {operatorToken.Type}", operatorToken)
        };

        // Collect all value tokens (handles wildcards)
        var (value, hasWildcard, wildcardPattern, isQuoted, originalValueString) = ParseValueWithWildcards();

        // Apply colon semantics for Equal operator (but not for explicit = or !=)
        if (op == ComparisonOperator.Equal && isColonSemantics)
        {
            // "Name:foo" becomes Contains, while "Name:\"foo\"" and a known field alias stay
            // Equal. "Name:fo*" becomes Contains with the pattern "fo*". "Count:5" parses to a
            // number and not a string, so it stays Equal.
            if (hasWildcard)
            {
                // Colon with wildcards uses Contains semantics
                op = ComparisonOperator.Contains;
            }
            else if (!isQuoted && value is string strValue)
            {
                // Colon without quotes: check if it's a field alias
                if (!IsFieldAlias(fieldName, strValue))
                {
                    // Not an alias: use Contains semantics
                    op = ComparisonOperator.Contains;
                    // Value still holds the bare "foo"; only WildcardPattern gets the surrounding
                    // stars.
                    wildcardPattern = $"*{strValue}*";
                }
            }
        }

        return new FieldQueryNode
        {
            FieldName = fieldName,
            DictionaryKey = dictKey,
            Operator = op,
            Value = value,
            HasWildcard = hasWildcard,
            WildcardPattern = wildcardPattern,
            IsQuoted = isQuoted,
            UseColonSemantics = isColonSemantics,
            OriginalValueString = originalValueString
        };
    }

    private (object? value, bool hasWildcard, string? wildcardPattern, bool isQuoted, string? originalValueString) ParseValueWithWildcards()
    {
        var sb = new System.Text.StringBuilder();
        bool hasWildcard = false;
        bool isQuoted = false;

        // Capture start position for error reporting
        int startTokenPos = _position;

        // Collect value tokens, including wildcards, until the value ends.
        // IMPORTANT: Only consume tokens that are part of the value itself, not subsequent fields
        while (!IsAtEnd() && !IsExpressionTerminator())
        {
            var current = Current();

            // Check if this is a wildcard token
            if (current.Type == TokenType.Wildcard)
            {
                hasWildcard = true;
                sb.Append(current.Value);
                Consume();
            }
            // Check if this is a String or Number token that's part of the value
            else if ((current.Type == TokenType.String || current.Type == TokenType.Number) && !IsStartOfNewFieldQuery())
            {
                // Track if the first token was quoted
                if (sb.Length == 0 && current.IsQuoted)
                {
                    isQuoted = true;
                }
                sb.Append(current.Value);
                Consume();
            }
            else
            {
                // We hit something else that's not part of this value
                break;
            }
        }

        if (sb.Length == 0)
        {
            // For "Name:" at the end of the input, this points at the Eof token, whose position is
            // the input length.
            throw new QueryParseException($"Expected value", _tokens[startTokenPos]);
        }

        // Worked examples: "5" and "5.0" become short 5, "40000" becomes int, and "2.5" or
        // "3000000000" stay decimal. OriginalValueString keeps the text exactly as typed.
        var fullValue = sb.ToString();

        // Don't convert to number if wildcard or quoted (must remain as string)
        if (!hasWildcard && !isQuoted && decimal.TryParse(fullValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var numValue))
        {
            // Whole numbers in short range become short, other whole numbers in
            // int range become int; everything else stays decimal.
            if (numValue == Math.Floor(numValue) && numValue >= short.MinValue && numValue <= short.MaxValue)
                return ((short)numValue, false, null, false, fullValue);
            if (numValue == Math.Floor(numValue) && numValue >= int.MinValue && numValue <= int.MaxValue)
                return ((int)numValue, false, null, false, fullValue);
            return (numValue, false, null, false, fullValue);
        }

        // A wildcard value lives only in the pattern, and Value is null for it.
        return (hasWildcard ? null : fullValue, hasWildcard, hasWildcard ? fullValue : null, isQuoted, fullValue);
    }

    private QueryNode ParseInList(string fieldName, string? dictKey)
    {
        Consume(TokenType.In);
        Consume(TokenType.LeftParen);

        var values = new List<object>();

        // Values stay as raw token strings and are never converted to numbers. "IN ()" gives an
        // empty list, and a trailing comma in "(a,)" fails on the ')'.
        while (!Match(TokenType.RightParen))
        {
            if (values.Count > 0)
            {
                Consume(TokenType.Comma);
            }

            var valueToken = ConsumeAny(TokenType.String, TokenType.Number);
            values.Add(valueToken.Value);
        }

        Consume(TokenType.RightParen);

        return new InListNode { FieldName = fieldName, DictionaryKey = dictKey, Values = values };
    }

    private QueryNode ParseFreeTextWithPossibleWildcards(string initialTerm)
    {
        var sb = new System.Text.StringBuilder(initialTerm);
        bool hasWildcard = false;

        // Collect any wildcards that follow this token
        while (Match(TokenType.Wildcard))
        {
            hasWildcard = true;
            sb.Append(Consume().Value);
        }

        return new FreeTextNode { Term = sb.ToString(), HasWildcard = hasWildcard };
    }

    private bool Match(params TokenType[] types)
    {
        if (IsAtEnd())
            return false;
        return types.Contains(Current().Type);
    }

    /// <summary>
    /// End-of-input errors use the message-only constructor, so their Position is null.
    /// </summary>
    private Token Consume(TokenType? expected = null)
    {
        if (IsAtEnd())
            throw new QueryParseException($"Unexpected end of input");

        var token = _tokens[_position];

        if (expected.HasValue && token.Type != expected.Value)
            throw new QueryParseException($"Expected {expected.Value}, but found {token.Type}", token);

        _position++;
        return token;
    }

    private Token ConsumeAny(params TokenType[] types)
    {
        if (IsAtEnd())
            throw new QueryParseException($"Unexpected end of input");

        var token = _tokens[_position];
        if (!types.Contains(token.Type))
            throw new QueryParseException(
                $"Expected one of [{string.Join(", ", types)}], but found {token.Type}",
                token);

        _position++;
        return token;
    }

    private Token Current()
    {
        // _tokens always ends with an Eof token, so _position will
        // stop at that sentinel. The IsAtEnd() guard in the callers
        // prevents advancing past it.
        return _tokens[_position];
    }

    private bool IsAtEnd()
    {
        // Both the Eof sentinel and running off the list count as the end, so Match returns false
        // there.
        return _position >= _tokens.Count || Current().Type == TokenType.Eof;
    }

    private bool IsExpressionTerminator()
    {
        // Check if current token indicates end of expression
        return Match(TokenType.And, TokenType.Or, TokenType.RightParen, TokenType.Eof);
    }

    private bool IsStartOfNewFieldQuery()
    {
        // Check if the next token is a string followed by a colon, equals, or brackets
        // This prevents consuming the start of a new field query as part of the current value
        if (_position + 1 >= _tokens.Count)
            return false;

        var current = _tokens[_position];
        var next = _tokens[_position + 1];

        // In "Name:foo Status:open", "Status" is followed by a colon, so the value of Name stops
        // at "foo".
        return current.Type == TokenType.String &&
               (next.Type == TokenType.Colon || next.Type == TokenType.LeftBracket ||
                next.Type == TokenType.Equal || next.Type == TokenType.NotEqual ||
                next.Type == TokenType.GreaterThan || next.Type == TokenType.GreaterThanOrEqual ||
                next.Type == TokenType.LessThan || next.Type == TokenType.LessThanOrEqual ||
                next.Type == TokenType.In);
    }

    /// <summary>
    /// Determines if a colon query value should be treated as exact alias matching
    /// or as partial text search (with wildcards around it).
    /// </summary>
    private bool IsFieldAlias(string fieldName, string value)
    {
        // A field with no aliases always turns an unquoted colon value into Contains. Alias
        // comparison ignores case.
        var field = _metadata.GetField(fieldName);
        if (field == null || field.Aliases.Count == 0)
            return false;

        // Case-insensitive alias check
        return field.Aliases.Any(a =>
            string.Equals(a.Alias, value, StringComparison.OrdinalIgnoreCase));
    }
}
