namespace Selravo.Portal.Shared.Instances;

/// <summary>
/// Validates the license-bound instance serial.
/// </summary>
public static class InstanceSerial
{
    /// <summary>
    /// Maximum serial length.
    /// </summary>
    public const int MaximumLength = 256;

    /// <summary>
    /// Unicode line separator.
    /// </summary>
    private const char LineSeparator = '\u2028';

    /// <summary>
    /// Unicode paragraph separator.
    /// </summary>
    private const char ParagraphSeparator = '\u2029';

    /// <summary>
    /// Whether the serial is non-empty, within the length bound, and free of breaking characters.
    /// AOT-safe: avoids regex/Unicode backtracking.
    /// </summary>
    /// <param name="serial">Candidate serial.</param>
    /// <returns>True when well-formed.</returns>
    public static bool IsWellFormed(string serial)
    {
        // Null and empty are rejected. Length counts UTF-16 code units, so a character outside the
        // BMP uses two of the 256.
        if (string.IsNullOrEmpty(serial) || serial.Length > MaximumLength)
        {
            return false;
        }

        foreach (char c in serial)
        {
            if (IsBreaking(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether a character is a line/paragraph separator or a control character (covers <c>\r</c>, <c>\n</c>, <c>\u2028</c>, <c>\u2029</c>).
    /// </summary>
    /// <param name="c">Character.</param>
    /// <returns>True for breaking characters.</returns>
    public static bool IsBreaking(char c)
    {
        // char.IsControl covers C0 and C1 controls such as \r, \n, \t and U+0085. U+2028 and
        // U+2029 are separator categories, not controls, so they need their own checks.
        return char.IsControl(c) || c == LineSeparator || c == ParagraphSeparator;
    }
}
