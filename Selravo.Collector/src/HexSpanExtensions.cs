namespace Selravo.Collector;

/// <summary>
/// Span-based hex character checks that run without allocating a <see cref="string"/>
/// for the input.
/// </summary>
internal static class HexSpanExtensions
{
    /// <summary>
    /// <c>true</c> when <paramref name="span"/> is non-empty and every character is
    /// an ASCII lowercase hex digit: <c>0-9</c> and <c>a-f</c>. Empty input
    /// returns <c>false</c>. Non-ASCII and uppercase characters return <c>false</c>.
    /// </summary>
    public static bool ContainsOnlyLowerHex(this ReadOnlySpan<char> span)
    {
        // Empty is rejected explicitly; otherwise the loop would pass it as all-hex.
        if (span.IsEmpty)
        {
            return false;
        }

        foreach (var c in span)
        {
            // A character fails only when it lies outside both ranges, so anything past 'f',
            // including non-ASCII, is rejected.
            if (c is (< '0' or > '9') and (< 'a' or > 'f'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// <c>true</c> when <paramref name="span"/> is non-empty and every character is
    /// an ASCII hex digit in either case (<c>0-9</c>, <c>a-f</c>, <c>A-F</c>).
    /// Empty input returns <c>false</c>. Non-ASCII characters return <c>false</c>.
    /// </summary>
    public static bool ContainsOnlyHex(this ReadOnlySpan<char> span)
    {
        if (span.IsEmpty)
        {
            return false;
        }

        foreach (var c in span)
        {
            // A character passes if it falls in any of the three ranges.
            if (c is (< '0' or > '9') and (< 'a' or > 'f') and (< 'A' or > 'F'))
            {
                return false;
            }
        }

        return true;
    }
}
