using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Selravo.Core.Host.Errors;

/// <summary>
/// Endpoint results that answer a request with the host's error page.
/// </summary>
public static class SelravoErrorPageResults
{
    /// <summary>
    /// Renders <paramref name="status"/> as the host's error page.
    ///
    /// <paramref name="statusCode"/> decouples what the page *describes* from what the response
    /// *carries*.
    /// </summary>
    public static IResult Page(int status, string? detail = null, int statusCode = StatusCodes.Status200OK)
        => new ErrorPageResult(status, detail, statusCode);

    /// <summary>
    /// Primary-constructor parameters are captured per result instance.
    /// </summary>
    private sealed class ErrorPageResult(int status, string? detail, int statusCode) : IResult
    {
        public async Task ExecuteAsync(HttpContext httpContext)
        {
            var options = httpContext.RequestServices.GetRequiredService<IOptions<SelravoErrorPageOptions>>().Value;

            var response = httpContext.Response;
            // The page is rendered while the response carries the described status, then switched
            // to the carried status before any body is written.
            var carriedStatus = statusCode;
            response.StatusCode = status;
            var html = SelravoErrorPageRenderer.Render(SelravoErrorInfo.FromRequest(httpContext, null, detail), options);
            response.StatusCode = carriedStatus;

            var bytes = Encoding.UTF8.GetBytes(html);
            response.ContentType   = "text/html; charset=utf-8";
            // Length is of the UTF-8 bytes, not the string, so non-ASCII text in details is
            // counted correctly.
            response.ContentLength = bytes.Length;
            // Error pages must not be cached, since each one carries a trace id and time.
            response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            await response.Body.WriteAsync(bytes, httpContext.RequestAborted);
        }
    }
}
