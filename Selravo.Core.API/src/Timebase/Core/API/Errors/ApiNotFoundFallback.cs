/*
 * Maps a catch-all under /api that answers unmatched GET and HEAD requests with a 404 problem
 * naming the method and path. The nonfile constraint keeps file-like paths out, and AllowAnonymous
 * lets unauthenticated callers receive the 404.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Selravo.Core.API.Errors;

public static class ApiNotFoundFallback
{
    public static IEndpointConventionBuilder MapApiNotFoundFallback(this IEndpointRouteBuilder app)
    {
        return app
            .MapFallback(
                "/api/{**path:nonfile}",
                (HttpContext ctx) => Results.Problem(
                    $"No endpoint is mapped for {ctx.Request.Method} {ctx.Request.Path}.",
                    statusCode: StatusCodes.Status404NotFound,
                    title: "Not Found"
                )
            )
            .WithMetadata(new HttpMethodMetadata([HttpMethods.Get, HttpMethods.Head]))
            .AllowAnonymous()
            .ExcludeFromDescription();
    }
}
