/*
 * Categories attached to an Error; None is zero, so a default ErrorType value means None.
 */
namespace Selravo.Core.Domain.Abstractions;

public enum ErrorType
{
    None = 0,
    NotFound, 
    Invalid,
    Conflict,
    Unauthorized,
    Forbidden, 
    InternalError,
    Validation,
    Failure,
    AlreadyExists,
    BadRequest,
    Problem,
    Unavailable,
    Unexpected
}
