/*
 * Turns JSON parse failures in POST, PUT and PATCH request bodies into a 400 problem response. For
 * any other method or exception it returns false, so the next registered exception handler can
 * deal with it.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Selravo.Connect;

internal sealed class BodyParseExceptionHandler : IExceptionHandler
{
    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        var method = httpContext.Request.Method;
        bool isBodyMethod = HttpMethods.IsPost(method) || HttpMethods.IsPut(method) || HttpMethods.IsPatch(method);
        // The JsonException may arrive directly or as the inner exception of a
        // BadHttpRequestException, and both forms count.
        bool jsonFault
            = exception is System.Text.Json.JsonException
            || (exception as BadHttpRequestException)?.InnerException is System.Text.Json.JsonException;
        if (!isBodyMethod || !jsonFault) return false;

        await Results.Problem(
            detail: "The request body could not be parsed as valid JSON.",
            statusCode: StatusCodes.Status400BadRequest,
            title: "Invalid request body").ExecuteAsync(httpContext);
        return true;
    }
}
