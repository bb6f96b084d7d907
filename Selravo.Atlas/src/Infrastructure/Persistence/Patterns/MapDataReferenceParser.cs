using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

// In-data cross-source reference parser for data selectors.
//
// Empty / null inputs return an empty collection — callers test the
// source expression and skip composition early.
internal static partial class MapDataReferenceParser
{
    /// <summary>
    /// Both identifiers must start with a letter or underscore, so "[a.1b]" and "[a-b.c]" never
    /// match; whitespace inside the brackets also defeats a match.
    /// </summary>
    [GeneratedRegex(@"\[(?<src>[A-Za-z_][A-Za-z0-9_]*)\.(?<col>[A-Za-z_][A-Za-z0-9_]*)\]")]
    private static partial Regex Reference();

    // True if <paramref name="data"/> contains a cross-source reference
    // ([<source>.<column>]) anywhere in it.
    public static bool ContainsReference(string data) =>
        !string.IsNullOrEmpty(data) && Reference().IsMatch(data);

    // Tokenise a data selector into alternating literal / reference
    // tokens. Brackets without a '.' inside flow as literal text.
    // Brackets with a '.' that don't form a valid [<source>.<column>]
    // reference throw FormatException with the offending position
    // embedded in the message.
    public static IReadOnlyList<DataToken> Tokenise(string data)
    {
        // A fresh list is returned each call, so callers get an empty list rather than null for
        // empty input.
        var tokens = new List<DataToken>();
        if (string.IsNullOrEmpty(data))
        {
            return tokens;
        }

        var buffer = new StringBuilder();
        var position = 0;

        while (position < data.Length)
        {
            if (data[position] != '[')
            {
                buffer.Append(data[position]);
                position++;
                continue;
            }

            // Only the first ']' after the '[' closes it; nested brackets are not balanced, so
            // "[a[b.c]]" yields inner "a[b.c".
            var closeIndex = data.IndexOf(']', position + 1);
            var hasClosingBracket = closeIndex >= 0;
            var inner = hasClosingBracket
                ? data.Substring(position + 1, closeIndex - position - 1)
                : data[(position + 1)..];

            // A bracket WITHOUT a '.' is literal text. Only treat the
            // bracket as a reference-start when a '.' appears inside the
            // bracket pair. A bare unclosed '[' with no '.' anywhere ahead
            // flows as literal and the rest of the string is consumed
            // verbatim.
            var hasDotInside = inner.IndexOf('.') >= 0;
            // Example: "[x]" and "[1,2]" pass through as literal text, while "[a.b]" is parsed as
            // a reference and "[a.1]" throws.
            if (!hasDotInside)
            {
                if (hasClosingBracket)
                {
                    buffer.Append(data, position, closeIndex - position + 1);
                    position = closeIndex + 1;
                }
                else
                {
                    // With no '.' ahead and no ']', nothing later can be a reference, so the rest
                    // of the string is taken as literal and the loop ends.
                    buffer.Append(data, position, data.Length - position);
                    position = data.Length;
                }
                continue;
            }

            if (!hasClosingBracket)
            {
                throw new FormatException(
                    $"Unclosed reference at position {position}: '{data[position..]}' " +
                    "contains a '.' but is missing a closing ']'. Expected [source.column] syntax.");
            }
            var candidate = data.Substring(position, closeIndex - position + 1);
            var match = Reference().Match(candidate);
            // The match must cover the whole candidate, so extra text such as "[a.b.c]" or "[
            // a.b]" is rejected instead of yielding a partial reference.
            if (!match.Success || match.Index != 0 || match.Length != candidate.Length)
            {
                throw new FormatException(
                    $"Invalid reference at position {position}: '{candidate}' is not a valid " +
                    "[source.column] reference. Source and column identifiers must each match " +
                    "[A-Za-z_][A-Za-z0-9_]* (a letter or underscore followed by letters, digits, " +
                    "or underscores).");
            }

            // Pending literal text is flushed before the reference so token order follows the
            // input, and adjacent literals merge into one token.
            if (buffer.Length > 0)
            {
                tokens.Add(new DataToken.Literal(buffer.ToString()));
                buffer.Clear();
            }
            tokens.Add(new DataToken.Reference(match.Groups["src"].Value, match.Groups["col"].Value));
            position = closeIndex + 1;
        }

        // Trailing literal text after the last reference is emitted here; an input of only
        // references leaves no trailing literal.
        if (buffer.Length > 0)
        {
            tokens.Add(new DataToken.Literal(buffer.ToString()));
        }

        return tokens;
    }

    // In-data references in a data selector, as (source, column) pairs.
    // Empty for a null/blank selector.
    public static IEnumerable<(string Source, string Column)> References(string data)
    {
        if (string.IsNullOrEmpty(data)) yield break;

        // Unlike Tokenise, this never throws: malformed bracket text is silently skipped and a
        // repeated reference is yielded each time it occurs.
        foreach (Match match in Reference().Matches(data))
        {
            yield return (match.Groups["src"].Value, match.Groups["col"].Value);
        }
    }

    // Expand each reference in a data selector to its referenced value, supplied
    // by <paramref name="lookup"/> as a resolved string; literal runs pass
    // through verbatim. A null or empty selector is returned as an empty string.
    // Throws KeyNotFoundException when a reference doesn't resolve.
    public static string Interpolate(string data, Func<string, string, string> lookup)
    {
        // An empty selector is returned before the lookup null check, so a null lookup only throws
        // when there is text to expand.
        if (string.IsNullOrEmpty(data)) return data ?? string.Empty;
        ArgumentNullException.ThrowIfNull(lookup, nameof(lookup));

        return Reference().Replace(
            data,
            match =>
            {
                var src = match.Groups["src"].Value;
                var col = match.Groups["col"].Value;
                // A null result is treated as unresolved and throws; an empty string is a valid
                // value and removes the reference text.
                var value = lookup(src, col)
                    ?? throw new KeyNotFoundException(
                        $"Reference [{src}.{col}] did not resolve. Validate references " +
                        "(I-B14) before invoking expansion.");
                return value;
            });
    }
}

// One parsed token of a data selector: literal text or a
// [<source>.<column>] reference.
internal abstract record DataToken
{
    /// <summary>
    /// Literal text keeps any brackets that were not references, including the brackets themselves.
    /// </summary>
    public sealed record Literal(string Text) : DataToken;
    public sealed record Reference(string Source, string Column) : DataToken;
}
