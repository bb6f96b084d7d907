/*
 * Lists a regex's named capture groups by dropping every group name that parses as an integer,
 * which includes the whole-match group "0".
 */
namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

using System.Text.RegularExpressions;

internal static class RegexCaptures
{
    /// <summary>
    /// Deferred iterator that keeps GetGroupNames order; explicitly numbered groups such as
    /// (?&lt;5&gt;...) are dropped too, and a pattern without named groups yields nothing.
    /// </summary>
    public static IEnumerable<string> EnumerateNamed(Regex regex)
    {
        foreach (var name in regex.GetGroupNames())
        {
            // Skip purely numeric group names (Regex auto-numbers unnamed groups).
            if (int.TryParse(name, out _))
            {
                continue;
            }

            yield return name;
        }
    }
}
