/*
 * Converts users between the domain aggregate and the shared DTO; outbound mapping flattens
 * external logins into an array, while inbound mapping takes the id separately and defaults absent
 * fields.
 */
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Shared.Users;

namespace Selravo.Pulse.Presentation.Mapping.Users;

/// <summary>
/// Shared <c>User</c> aggregate &lt;-&gt; <see cref="UserDto"/> mapping.
/// </summary>
public static class UserDtoMapper
{
    /// <summary>
    /// Status leaves as its int value, and the password is never placed in the DTO.
    /// </summary>
    public static UserDto ToDto(User domain) => new()
    {
        Id = domain.Id,
        Username = domain.Username,
        Firstname = domain.Firstname,
        Lastname = domain.Lastname,
        IsAdministrator = domain.IsAdministrator,
        Status = (int)domain.Status,
        CreatedAt = domain.CreatedAt,
        ExternalLogins = domain.ExternalLogins
            .Select(login => new UserDto.ExternalLoginDto(login.Provider, login.Key))
            .ToArray()
    };

    /// <summary>
    /// An absent status maps to 1 cast to UserStatus and an absent password to empty; external
    /// logins are not set here.
    /// </summary>
    public static User FromDto(string id, UserDto dto) => new()
    {
        Id = id,
        Username = dto.Username,
        Firstname = dto.Firstname,
        Lastname = dto.Lastname,
        Password = dto.Password ?? string.Empty,
        IsAdministrator = dto.IsAdministrator ?? false,
        Status = (User.UserStatus)(dto.Status ?? 1),
        CreatedAt = dto.CreatedAt ?? DateTime.UtcNow,
    };
}
