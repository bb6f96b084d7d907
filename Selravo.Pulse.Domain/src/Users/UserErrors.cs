/*
 * Defines the errors for failed user checks: a wrong password, insufficient rights, and a password
 * that breaks the length and character rules. Each is a Validation error exposed as a static
 * field.
 */
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Users;

public static class UserErrors
{
    public static Error UserIncorrectPassword = new Error(
        "Error.UserIncorrectPassword",
        "Incorrect password provided.",
        ErrorType.Validation
    );
    public static Error UserHasInsufficientRights = new Error(
        "Error.UserHasInsufficientRights",
        "User has insufficient access rights.",
        ErrorType.Validation
    );
    public static Error UserInvalidPassword = new Error(
        "Error.UserInvalidPassword",
        "Password must be at least 8 characters long and contain at least one number, one uppercase letter, and one lowercase letter.",
        ErrorType.Validation
    );
}
