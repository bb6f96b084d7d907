using System.Text.RegularExpressions;

namespace Selravo.Pulse.Extensions;

/// <summary>
/// Input rules for the identifiers, names and passwords that clients and users are created with.
/// </summary>
public static partial class ValidationExtensions
{
    /// <summary>A client id: a letter or digit, then letters, digits, '.', '-' or '_'.</summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex ClientIdPattern();

    /// <summary>A user id (user name): as a client id, and '@' so that an e-mail address passes.</summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._@-]*$")]
    private static partial Regex IdPattern();

    /// <summary>A person's name part: letters (any script), spaces, apostrophes, hyphens and dots.</summary>
    [GeneratedRegex(@"^[\p{L}\p{M}][\p{L}\p{M} '.-]*$")]
    private static partial Regex NamePattern();

    public static bool IsValidClientId(this string? clientId) =>
        !string.IsNullOrEmpty(clientId) && ClientIdPattern().IsMatch(clientId);

    public static bool IsValidId(this string? id) =>
        !string.IsNullOrEmpty(id) && IdPattern().IsMatch(id);

    public static bool IsValidName(this string? name) =>
        !string.IsNullOrEmpty(name) && NamePattern().IsMatch(name);

    /// <summary>
    /// At least 8 characters with at least one number, one uppercase and one lowercase letter
    /// (the rule <c>UserErrors.UserInvalidPassword</c> states).
    /// </summary>
    public static bool IsValidPassword(this string? password) =>
        !string.IsNullOrEmpty(password)
        && password.Length >= 8
        && password.Any(char.IsDigit)
        && password.Any(char.IsUpper)
        && password.Any(char.IsLower);
}
