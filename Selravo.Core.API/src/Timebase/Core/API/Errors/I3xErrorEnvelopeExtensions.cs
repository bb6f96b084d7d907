/*
 * Adds a middleware branch for /i3x paths only. It runs the rest of the pipeline, then writes the
 * JSON error envelope when the request could not be read or when a 4xx response came back empty.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Selravo.Core.API.Errors;

/// <summary>
/// Rewrites empty client-error responses and unreadable requests for routes under
/// <c>/i3x</c> into the envelope <c>{ "success": false, "error": { "code", "status", "message" } }</c>
/// without changing the status codes. Responses that already have a body or content type
/// are not rewritten.
/// </summary>
public static class I3xErrorEnvelopeExtensions
{
    private const string I3xPrefix = "/i3x";
    /// <summary>
    /// Web defaults give camelCase property names, matching the anonymous envelope's lowercase
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static IApplicationBuilder UseI3xErrorEnvelope(this IApplicationBuilder app)
    {
        // UseWhen rejoins the main pipeline after the branch, so the inline middleware wraps
        // everything registered later.
        return app.UseWhen(
            ctx => ctx.Request.Path.StartsWithSegments(I3xPrefix),
            branch => branch.Use(async (HttpContext ctx, RequestDelegate next) =>
            {
                try
                {
                    await next(ctx);
                }
                catch (BadHttpRequestException badReq) when (!ctx.Response.HasStarted)
                {
                    // The inner exception's message is preferred when there is one; otherwise the
                    // exception's own message is used.
                    await WriteAsync(ctx, badReq.StatusCode, badReq.InnerException?.Message ?? badReq.Message);
                    return;
                }

                // Reached only when the pipeline returned normally; for example, an empty 404
                // becomes code "Not Found", status 404, message "Not Found".
                if (IsEmptyClientFailure(ctx.Response))
                {
                    await WriteAsync(ctx, ctx.Response.StatusCode, DefaultDetail(ctx.Response.StatusCode));
                }
            }));
    }

    /// <summary>
    /// A response counts as empty when it has not started, has no content type, and has a
    /// Content-Length that is unset or zero.
    /// </summary>
    private static bool IsEmptyClientFailure(HttpResponse response) =>
        !response.HasStarted
        && response.StatusCode is >= 400 and < 500
        && string.IsNullOrEmpty(response.ContentType)
        && (response.ContentLength is null or 0);

    /// <summary>
    /// 400, 401 and 403 get their own wording; any other status reuses its reason phrase.
    /// </summary>
    private static string DefaultDetail(int status) => status switch
    {
        StatusCodes.Status400BadRequest => "The request could not be read.",
        StatusCodes.Status401Unauthorized => "Authentication is required.",
        StatusCodes.Status403Forbidden => "Access is forbidden.",
        _ => ReasonPhrases.GetReasonPhrase(status)
    };

    private static Task WriteAsync(HttpContext ctx, int status, string detail)
    {
        // Set explicitly because the exception path takes its status from the exception, not from
        // the response.
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(
            new
            {
                success = false,
                error = new { code = ReasonPhrases.GetReasonPhrase(status), status, message = detail }
            },
            Json,
            contentType: "application/json");
    }
}
