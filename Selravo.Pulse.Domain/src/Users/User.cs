/*
 * Stores a user whose password is hashed with ASP.NET Core Identity's PasswordHasher, which
 * receives the user's id alongside the password. Create draws a new GUID id before hashing,
 * because Hash and Verify must receive the same id. Verify then checks a plain password against
 * the stored hash.
 */
using IdentityVerification = Microsoft.AspNetCore.Identity.PasswordHasher<

    string>;
using IdentityVerificationResult = Microsoft.AspNetCore.Identity.PasswordVerificationResult;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Users;

/// <summary>
/// A registered user: login name, first and last name, a hashed password, external logins,
/// administrator flag and status.
/// </summary>
public class User : AggregateRoot<string>, IEquatable<string>
{
    public string? Username { get; set; }

    public required string Firstname { get; set; }

    public required string Lastname { get; set; }

    public string Password {
        get;
        set;
    }

    public List<ExternalLogin> ExternalLogins { get; set; } = new();

    public bool IsAdministrator { get; set; }

    public UserStatus Status { get; set; } = UserStatus.Active;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// True when the given string equals this user's Id, through the two-argument static Equals.
    /// </summary>
    public bool Equals(string? other) => Equals(other, Id);

    public static User Create(
        string? username,
        string firstname,
        string lastname,
        string? password = null,
        bool isAdministrator = false
    )
    {
        string id = Guid.NewGuid().ToString();
        User user = new()
        {
            Id = id,
            Username = username,
            Firstname = firstname,
            Lastname = lastname,
            Password = password == null ? null : Hash(id, password),
            IsAdministrator = isAdministrator,
            CreatedAt = DateTime.UtcNow,
        };
        return user;
    }

    /// <summary>
    /// A null options argument leaves the hasher on its default settings, and each call builds a
    /// new hasher.
    /// </summary>
    public static string Hash(string id, string password) => new IdentityVerification(null).HashPassword(id, password);

    public bool Verify(string password)
    {
        // With no stored hash, every password fails.
        if (Password is null)
            return false;
        var result = new IdentityVerification(null).VerifyHashedPassword(Id, Password, password);
        // A hash that verifies but is flagged for rehash still counts as a match, and the stored
        // hash is left as it is.
        return result == IdentityVerificationResult.Success || result == IdentityVerificationResult.SuccessRehashNeeded;
    }

    public record ExternalLogin(string Provider, string Key);

    public enum UserStatus
    {
        Deleted = -1,
        Active = 1,
    }
}
