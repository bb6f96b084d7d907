/*
 * Maps a domain Error to a problem-details result by its error code. The 404, 400, 409, 401 and
 * 403 cases pass the error's message to the client. Unavailable and any unmatched code return 500
 * with a fixed generic detail instead of the message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.API.Extensions;

/// <summary>
/// Translates a Selravo <see cref="Error"/> into a safe HTTP Problem Details result — never leaks
/// stack traces or internal exception messages to clients.
/// </summary>
public static class ErrorExtensions
{
    /// <summary>
    /// Sent in place of error.Message for the 500 cases, so the client never sees the internal
    /// text.
    /// </summary>
    private const string SafeInternalDetail = "An internal error occurred.";

    /// <summary>
    /// These type and title pairs carry the errors prefix, so the problem-details customization
    /// leaves them unchanged. Unavailable produces the same 500 response as an unknown code.
    /// </summary>
    public static IResult ToHttpResult(this Error error)
        => error.ErrorCode switch
        {
            ErrorType.NotFound => Results.Problem(
                detail: error.Message,
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                type: "https://docs.example/errors/not-found"),
            ErrorType.Validation => Results.Problem(
                detail: error.Message,
                statusCode: StatusCodes.Status400BadRequest,
                title: "Invalid Request",
                type: "https://docs.example/errors/invalid-request"),
            ErrorType.Conflict => Results.Problem(
                detail: error.Message,
                statusCode: StatusCodes.Status409Conflict,
                title: "Conflict",
                type: "https://docs.example/errors/conflict"),
            ErrorType.Unauthorized => Results.Problem(
                detail: error.Message,
                statusCode: StatusCodes.Status401Unauthorized,
                title: "Unauthorized",
                type: "https://docs.example/errors/unauthorized"),
            ErrorType.Forbidden => Results.Problem(
                detail: error.Message,
                statusCode: StatusCodes.Status403Forbidden,
                title: "Forbidden",
                type: "https://docs.example/errors/forbidden"),
            ErrorType.Unavailable => Results.Problem(
                detail: SafeInternalDetail,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Internal Server Error",
                type: "https://docs.example/errors/internal-error"),
            _ => Results.Problem(
                detail: SafeInternalDetail,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Internal Server Error",
                type: "https://docs.example/errors/internal-error"),
        };
}
