using System.Globalization;
using System.Text.Json.Nodes;

namespace Selravo.Core.Configuration.Migration;

/// <summary>
/// A version of a document or of a plug-in's stored schema: major, minor and patch, ordered
/// numerically. Stored in a document's header as the text <c>major.minor.patch</c>.
/// </summary>
public readonly record struct SemVer(int Major, int Minor, int Patch) : IComparable<SemVer>
{
    /// <summary>The version of a document or schema entry that states none.</summary>
    public static readonly SemVer Zero = new(0, 0, 0);

    public int CompareTo(SemVer other)
    {
        var c = Major.CompareTo(other.Major);
        if (c != 0) return c;
        c = Minor.CompareTo(other.Minor);
        return c != 0 ? c : Patch.CompareTo(other.Patch);
    }

    public static bool operator <(SemVer left, SemVer right) => left.CompareTo(right) < 0;
    public static bool operator >(SemVer left, SemVer right) => left.CompareTo(right) > 0;
    public static bool operator <=(SemVer left, SemVer right) => left.CompareTo(right) <= 0;
    public static bool operator >=(SemVer left, SemVer right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// Reads <c>major[.minor[.patch]]</c>; a leading <c>v</c>, and any pre-release or build suffix
    /// (<c>-…</c>, <c>+…</c>), are ignored.
    /// </summary>
    public static bool TryParse(string? text, out SemVer version)
    {
        version = Zero;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var span = text.Trim();
        if (span.StartsWith('v') || span.StartsWith('V'))
            span = span[1..];
        var cut = span.IndexOfAny(['-', '+']);
        if (cut >= 0)
            span = span[..cut];

        var parts = span.Split('.');
        if (parts.Length is < 1 or > 3)
            return false;

        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }

        version = new SemVer(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    /// <summary>Reads a version; throws <see cref="FormatException"/> on text that is not one.</summary>
    public static SemVer Parse(string text)
        => TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a version (major.minor.patch).");

    /// <summary>
    /// Reads a version header value. A missing value is <see cref="Zero"/>; a string is parsed; a
    /// bare number is read as the major version. Anything else is not a version and throws
    /// <see cref="FormatException"/>.
    /// </summary>
    public static SemVer FromJson(JsonNode? node)
    {
        switch (node)
        {
            case null:
                return Zero;
            case JsonValue value when value.TryGetValue<string>(out var text):
                return Parse(text);
            case JsonValue value when value.TryGetValue<int>(out var major) && major >= 0:
                return new SemVer(major, 0, 0);
            default:
                throw new FormatException($"'{node.ToJsonString()}' is not a version (major.minor.patch).");
        }
    }

    /// <summary>The header value for this version.</summary>
    public JsonNode ToJson() => JsonValue.Create(ToString());

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
}
