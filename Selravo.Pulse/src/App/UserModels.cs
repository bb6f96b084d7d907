/*
 * Immutable records describing users: a catalogue row, a detailed view with creation time and
 * external logins, and an input shape.
 */
namespace Selravo.Pulse.App;

public sealed record UserCatalogRow(string Id, string Username, string FirstName, string LastName, List<string> Roles);
public sealed record UserDetailDto(string Id, string Username, string FirstName, string LastName, List<string> Roles, DateTime? CreatedAt, List<ExternalLoginRow> ExternalLogins);
public sealed record ExternalLoginRow(string Provider, string Key);
/// <summary>
/// Password and IsAdministrator are nullable, so an input may omit them.
/// </summary>
public sealed record UserInputDto(
    string Username,
    string FirstName,
    string LastName,
    string? Password,
    bool? IsAdministrator);
