/*
 * Validates names against a lowercase letter, digit and hyphen pattern and builds the matching
 * error message.
 */
using System.Text.RegularExpressions;

namespace Selravo.Core.Agent.Authoring;

public static partial class AuthoringNames
{
    public const string Pattern = "^[a-z0-9][a-z0-9-]*$";

    [GeneratedRegex(Pattern)]
    private static partial Regex NameRegex();

    /// <summary>
    /// The first character cannot be a hyphen, so "my-agent" passes but "-agent" and "My" fail.
    /// </summary>
    public static bool IsValid(string name) =>
        !string.IsNullOrWhiteSpace(name) && NameRegex().IsMatch(name);

    public static string Requirement(string kind) =>
        $"{kind} name must be lowercase letters, numbers, and hyphens only.";
}
