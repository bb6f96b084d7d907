namespace Selravo.Pulse.Domain.Instances;

/// <summary>
/// Numeric component codes by component name; 0 when the name is not a known component.
/// </summary>
public static class InstanceTypes
{
    /// <summary>
    /// Parse returns this for null, blank or unknown names, so 0 must never be given to a real
    /// component.
    /// </summary>
    public const int Unknown = 0;

    /// <summary>The Pulse component's code.</summary>
    public const int Pulse = 41;

    /// <summary>
    /// Matching ignores case, and Connect and Connector both map to 61, so a code does not map back
    /// to a single name.
    /// </summary>
    private static readonly Dictionary<string, int> ByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["Infohub"] = 1,
        ["Starter"] = 10,
        ["Historian"] = 11,
        ["Collector"] = 21,
        ["Explorer"] = 31,
        ["Pulse"] = 41,
        ["Atlas"] = 51,
        ["Connect"] = 61,
        ["Connector"] = 61,
        ["Bridge"] = 71,
        ["Beacon"] = 81,
    };

    /// <summary>
    /// The code for a component name, ignoring case and surrounding whitespace; 0 when the name is absent
    /// or not a known component.
    /// </summary>
    public static int Parse(string? component) =>
        component is not null && ByName.TryGetValue(component.Trim(), out int code)
            ? code
            : Unknown;
}
