using System.Reflection;

namespace Selravo.Portal.Client;

/// <summary>
/// What a component reports as its version: major.minor, and the
/// build number as the third part, four digits wide.
/// </summary>
public static class ComponentVersion
{
    /// <summary>
    /// This component's own version, from its entry assembly: what it
    /// declares of itself, and what it announces when asked where it
    /// runs.
    /// </summary>
    public static string Current => Format(Assembly.GetEntryAssembly()?.GetName().Version);

    public static string Format(System.Version? version)
    {
        // A version with no build part has Build of -1; it is clamped to 0, so 2.3 gives
        // "2.3.0000" and 2.3.17 gives "2.3.0017". No entry assembly gives an empty string.
        return version is null ? "" : $"{version.Major}.{version.Minor}.{System.Math.Max(0, version.Build):0000}";
    }
}
