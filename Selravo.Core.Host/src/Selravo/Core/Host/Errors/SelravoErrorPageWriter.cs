/*
 * Builds the error details from the current request, renders the page and writes it as UTF-8 HTML
 * with caching disabled, leaving the response status code as it already stands.
 */
using Microsoft.AspNetCore.Http;

namespace Selravo.Core.Host.Errors;

/// <summary>
/// Renders the Selravo error page into an already established response.
/// </summary>
public static class SelravoErrorPageWriter
{
    public static async Task WriteAsync(
        HttpContext context,
        SelravoErrorPageOptions options,
        Exception? exception,
        string? detail = null,
        string? responseBody = null,
        CancellationToken cancellationToken = default)
    {
        var info = SelravoErrorInfo.FromRequest(context, exception, detail, responseBody);
        var html = SelravoErrorPageRenderer.Render(info, options);
        var bytes = System.Text.Encoding.UTF8.GetBytes(html);

        var response = context.Response;

        response.ContentType = "text/html; charset=utf-8";
        // The length is the encoded byte count, not the string length, because non-ASCII
        // characters take more than one byte.
        response.ContentLength = bytes.Length;
        response.Headers.CacheControl = "no-store, no-cache, must-revalidate";

        await response.Body.WriteAsync(bytes, cancellationToken);
    }
}
