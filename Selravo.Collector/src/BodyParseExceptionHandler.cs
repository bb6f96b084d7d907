using System.Text.Json;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Selravo.Collector;

/// <summary>
/// Maps request-body parse failures on POST / PUT / PATCH (a <see cref="JsonException"/>,
/// directly or wrapped in a <c>BadHttpRequestException</c>) to a plain 400 ProblemDetails
/// instead of a 500. The message is static because the inner-exception text is
/// parser-version-dependent internal detail the client cannot act on.
/// </summary>
internal sealed class BodyParseExceptionHandler : IExceptionHandler
{
    public async ValueTask<bool> TryHandleAsync(
        HttpContext httpContext,
        Exception exception,
        CancellationToken cancellationToken)
    {
        var method = httpContext.Request.Method;
        // Only methods that normally carry a body are mapped; a JSON failure on another method
        // stays unhandled here.
        var isBodyMethod = HttpMethods.IsPost(method)
                           || HttpMethods.IsPut(method)
                           || HttpMethods.IsPatch(method);

        var isJsonParseFailure =
            exception is JsonException
            || ((exception as BadHttpRequestException)?.InnerException is JsonException);

        if (!isBodyMethod || !isJsonParseFailure)
        {
            // Returning false lets the next handler or the default error path deal with the
            // exception.
            return false;
        }

        await Results.Problem(
            detail: "The request body could not be parsed as valid JSON.",
            statusCode: StatusCodes.Status400BadRequest,
            title: "Invalid request body").ExecuteAsync(httpContext);
        // True tells the pipeline this response is final.
        return true;
    }
}
