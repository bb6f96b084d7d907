namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Cypher string functions (#195). Takes raw arg values (null-propagating) and delegates
/// to .NET BCL string APIs. <c>substring</c>/<c>left</c>/<c>right</c> count in UTF-16 code
/// units. Integer-valued doubles coming from literal parsing (Cypher numeric literals are doubles)
/// are converted via Convert.ToInt32.
/// </summary>
public static class StringFunctions
{
    public static object? ToUpper(object? value) => value?.ToString()?.ToUpperInvariant();
    public static object? ToLower(object? value) => value?.ToString()?.ToLowerInvariant();
    public static object? Trim(object? value) => value?.ToString()?.Trim();
    public static object? LTrim(object? value) => value?.ToString()?.TrimStart();
    public static object? RTrim(object? value) => value?.ToString()?.TrimEnd();

    public static object? Left(object? value, object? length)
    {
        if (value is null || length is null) return null;
        var s = value.ToString()!;
        // Convert.ToInt32 rounds a double to even, so 2.5 gives 2; a non-numeric string throws.
        var n = Convert.ToInt32(length);
        if (n <= 0) return string.Empty;
        return n >= s.Length ? s : s[..n];
    }

    public static object? Right(object? value, object? length)
    {
        if (value is null || length is null) return null;
        var s = value.ToString()!;
        var n = Convert.ToInt32(length);
        if (n <= 0) return string.Empty;
        // s[^n..] takes the last n code units: Right("hello", 2) gives "lo".
        return n >= s.Length ? s : s[^n..];
    }

    /// <summary>
    /// Cypher substring(str, start [, length]). Start is a zero-based UTF-16 code-unit
    /// index (openCypher convention). Negative start clamps to 0; start beyond length
    /// returns ""; missing length means "rest of string".
    /// </summary>
    public static object? Substring(object? value, object? start, object? length)
    {
        if (value is null || start is null) return null;
        var s = value.ToString()!;
        var st = Convert.ToInt32(start);
        if (st < 0) st = 0;
        if (st >= s.Length) return string.Empty;
        if (length is null) return s[st..];
        var ln = Convert.ToInt32(length);
        if (ln <= 0) return string.Empty;
        // An overlong length is cut to the tail: Substring("hello", 3, 10) gives "lo".
        if (st + ln > s.Length) ln = s.Length - st;
        return s.Substring(st, ln);
    }

    public static object? Replace(object? value, object? search, object? replacement)
    {
        if (value is null || search is null) return null;
        var s = value.ToString()!;
        var srch = search.ToString()!;
        // An empty search has nothing to replace; string.Replace would throw on it.
        if (srch.Length == 0) return s;
        var repl = replacement?.ToString() ?? string.Empty;
        return s.Replace(srch, repl, StringComparison.Ordinal);
    }

    /// <summary>
    /// Cypher split(str, delim). Returns a List&lt;object?&gt; of segment strings so the
    /// runtime <c>unwind</c> path picks it up as a collection.
    /// </summary>
    public static object? Split(object? value, object? delimiter)
    {
        if (value is null || delimiter is null) return null;
        var s = value.ToString()!;
        var d = delimiter.ToString()!;
        // Adjacent delimiters produce empty segments: "a,,b" gives ["a", "", "b"].
        return s.Split(d).Select(p => (object?)p).ToList();
    }

    /// <summary>
    /// Cypher reverse() — works on both strings and collections.
    /// </summary>
    public static object? Reverse(object? value)
    {
        if (value is null) return null;
        if (value is System.Collections.IEnumerable enumerable && value is not string)
            return enumerable.Cast<object?>().Reverse().ToList();
        // Reversal is per UTF-16 code unit, so surrogate pairs get split.
        return new string(value.ToString()!.Reverse().ToArray());
    }
}
