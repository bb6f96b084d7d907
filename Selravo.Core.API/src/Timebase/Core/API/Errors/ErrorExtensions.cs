/*
 * Maps a domain Error to an HTTP result by its ErrorCode. NotFound, Validation or Invalid, and
 * Conflict send the error as the body. Unauthorized gives a bare 401 and Forbidden a forbid. Any
 * other code becomes a 500 problem carrying the error's message.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Core.API.Errors;

public static class ErrorExtensions
{
    public static IResult ToHttpResult(this Error error) =>
        error.ErrorCode switch
        {
            ErrorType.NotFound => Results.NotFound(error),
            ErrorType.Validation or ErrorType.Invalid => Results.BadRequest(error),
            ErrorType.Conflict => Results.Conflict(error),
            ErrorType.Unauthorized => Results.Unauthorized(),
            ErrorType.Forbidden => Results.Forbid(),
            _ => Results.Problem(error.Message, statusCode: StatusCodes.Status500InternalServerError)
        };
}
