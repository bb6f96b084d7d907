using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Minimal glob semantics (<c>*</c> and <c>?</c> only) matching <see cref="DiskContentSource.List"/>,
/// which is backed by directory enumeration - both sources must agree on the same files.
/// </summary>
internal static class GlobMatcher
{
    public static Func<string, bool> Create(string pattern)
    {
        // Fast path for "*.ext" patterns: "*.jsonld" becomes EndsWith(".jsonld").
        if (pattern.StartsWith('*')
            && pattern.IndexOf('*', 1) < 0
            && !pattern.Contains('?'))
        {
            string suffix = pattern[1..];
            // Ordinal and case-sensitive, so "X.JSONLD" does not match, unlike enumeration on
            // case-insensitive file systems.
            return name => name.EndsWith(suffix, StringComparison.Ordinal);
        }

        Regex regex = new("^" + GlobToRegex(pattern) + "$", RegexOptions.CultureInvariant);
        return name => regex.IsMatch(name);
    }

    private static string GlobToRegex(string pattern)
    {
        StringBuilder builder = new(pattern.Length * 2);
        foreach (char c in pattern)
        {
            switch (c)
            {
                case '*':
                    builder.Append(".*");
                    break;
                case '?':
                    builder.Append('.');
                    break;
                default:
                    // Every other character is escaped so it matches literally; '.' stays a dot,
                    // not any character.
                    builder.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }

        return builder.ToString();
    }
}
