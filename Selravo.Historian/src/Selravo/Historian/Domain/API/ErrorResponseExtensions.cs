/*
 * Turns a domain Error into an ASP.NET Core HTTP result chosen by its ErrorCode. The error is the
 * response body in every case except Unauthorized, which returns a bare 401.
 */
using Microsoft.AspNetCore.Http;

using Selravo.Core.Domain.Abstractions;


namespace Selravo.Historian.Domain.API;

public static class ErrorResponseExtensions
{
    /// <summary>
    /// Any ErrorType not listed here becomes a 500 with the error serialized as JSON.
    /// </summary>
    public static IResult ToHttpResult(
        this Error error
    ) =>
        error.ErrorCode switch
        {
            ErrorType.NotFound => Results.NotFound(error),
            ErrorType.Failure => Results.NotFound(error),
            ErrorType.Validation => Results.BadRequest(error),
            ErrorType.Conflict => Results.Conflict(error),
            ErrorType.Unauthorized => Results.Unauthorized(),
            ErrorType.Forbidden => Results.Json(error, statusCode: 403),
            _ => Results.Json(error, statusCode: 500),
        };
}
