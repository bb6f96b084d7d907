using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Selravo.Explorer.Services;

using System.Text.Json;

/// <summary>
/// Maps request-body deserialization failures (an unrecognised polymorphic 'type' /
/// discriminator on a source or adapter) to 400 Bad Request instead of the default 500.
/// </summary>
internal sealed class BodyParseExceptionHandler : IExceptionHandler
{
    /// <inheritdoc />
    public async ValueTask<bool> TryHandleAsync(
        HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        // Only bodied methods count, so a JSON or NotSupported error raised on GET or DELETE still
        // falls through to the default handler.
        var method = httpContext.Request.Method;
        var hasBody = HttpMethods.IsPost(method) || HttpMethods.IsPut(method) || HttpMethods.IsPatch(method);

        // Binding failures can come raw or wrapped in BadHttpRequestException; both shapes are
        // checked so either becomes a 400.
        var isParseFailure = exception is JsonException or NotSupportedException       // discriminator mismatches
                             || (exception as BadHttpRequestException)?.InnerException is JsonException;

        // Returning false lets the next registered handler or the default 500 response deal with
        // the exception.
        if (!hasBody || !isParseFailure)
            return false;

        // A well-formed body whose 'type' names no registered source can't be bound into its concrete type.
        await Results.Problem(
            detail: "The request body could not be parsed. If it specifies a source " +
                    "type, the 'type' field and the details '$type' discriminator must be a known source type " +
                    "— the source plugin's assembly name (e.g. \"Selravo.Explorer.Source.Historian\").",
            statusCode: StatusCodes.Status400BadRequest,
            title: "Invalid request body").ExecuteAsync(httpContext);
        // True tells the pipeline the response is written and no further handler runs.
        return true;
    }
}
