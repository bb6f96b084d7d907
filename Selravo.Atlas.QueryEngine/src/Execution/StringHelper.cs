/*
 * Tests string-matching predicates on boxed values. Each returns false unless both operands are
 * strings, so null or numeric input never matches.
 */
namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Helper functions for string matching operations.
/// </summary>
public static class StringHelper
{
    public static bool StartsWith(object? value, object? pattern)
    {
        // Ordinal comparison is case-sensitive and culture-independent, so "Abc" doesn't start
        // with "a".
        if (value is string s && pattern is string p)
            return s.StartsWith(p, StringComparison.Ordinal);
        return false;
    }

    public static bool EndsWith(object? value, object? pattern)
    {
        if (value is string s && pattern is string p)
            return s.EndsWith(p, StringComparison.Ordinal);
        return false;
    }

    public static bool Contains(object? value, object? pattern)
    {
        if (value is string s && pattern is string p)
            return s.Contains(p, StringComparison.Ordinal);
        return false;
    }

    public static bool RegexMatch(object? value, object? pattern)
    {
        // Regex.IsMatch finds a match anywhere in the string unless the pattern is anchored with ^
        // and $.
        if (value is string s && pattern is string p)
            return System.Text.RegularExpressions.Regex.IsMatch(s, p);
        return false;
    }
}
