/*
 * Maps the HTTP endpoints that list, add and remove a library's imports under
 * /app/branches/{branch}/libraries/{library}/imports, forwarding each request to MediatR and
 * turning its result into an HTTP response. The list endpoint gets the UiAccess policy only when
 * auth is enabled. The add and remove endpoints are marked anonymous at routing level and do their
 * own admin check inside the handler before sending any command. Every handler decodes the branch
 * route value through RouteSegmentDecoder, and the write commands also carry the author from
 * WriteAuthorResolver.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using MediatR;
using Selravo.Atlas.Application.Libraries.Imports;
using Selravo.Atlas.Presentation.API.Endpoints;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Extension methods for mapping library-import endpoints into the
/// Atlas /app/ surface.
/// </summary>
public static class AppLibraryImportsEndpoints
{
    /// <summary>
    /// Maps the library-import endpoints onto a /app/ route group.
    /// </summary>
    /// <param name="group">The /app/ route group.</param>
    /// <param name="authEnabled">Whether auth is enabled for route authorization.</param>
    /// <returns>The route group for chaining.</returns>
    public static RouteGroupBuilder MapLibraryImportsEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // The empty pattern binds to the group root, so GET on the imports path lists the
        // library's imports.
        var importsGet = group.MapGet("", GetLibraryImports)
            .ExcludeFromDescription();
        // Without auth the list endpoint has no authorization requirement at all.
        if (authEnabled)
        {
            importsGet.RequireAuthorization("UiAccess");
        }

        // Add import — ADMIN.
        _ = group.MapPost(
                "",
                async (
                    string branch,
                    string library,
                    AddV1ImportRequest body,
                    [FromServices] ISender sender,
                    HttpContext ctx,
                    CancellationToken ct) =>
                {
                    // The route is AllowAnonymous, so this call is the only admin guard; a
                    // non-null result is a ready response, and returning it here means the command
                    // is never sent.
                    var denied = AppAuthGate.RequireAdmin(ctx, authEnabled);
                    if (denied != null)
                    {
                        return denied;
                    }

                    // The route's library is the one being changed and body.Library is the library
                    // added as its import; the branch is re-decoded from the request rather than
                    // used as bound.
                    var result = await sender.Send(
                        new AddLibraryImportCommand(
                            library,
                            body.Library,
                            RouteSegmentDecoder.DecodeRouteValue(ctx, "branch", branch),
                            WriteAuthorResolver.ResolveWriteAuthor(ctx)),
                        ct);
                    // A successful add answers 201 with the command's value as JSON, and a failure
                    // goes through the shared error-to-HTTP mapping.
                    return result.IsSuccess
                        ? Results.Json(result.Value, statusCode: StatusCodes.Status201Created)
                        : result.Error.ToHttpResult();
                })
            .AllowAnonymous()
            .ExcludeFromDescription();

        // Remove import — ADMIN.
        _ = group.MapDelete(
                "/{import}",
                async (
                    string branch,
                    string library,
                    string import,
                    [FromServices] ISender sender,
                    HttpContext ctx,
                    CancellationToken ct) =>
                {
                    // The same admin gate as the add endpoint, for the same reason.
                    var denied = AppAuthGate.RequireAdmin(ctx, authEnabled);
                    if (denied != null)
                    {
                        return denied;
                    }

                    // The import segment is passed exactly as bound, and only the branch goes
                    // through the decoder.
                    var result = await sender.Send(
                        new RemoveLibraryImportCommand(
                            library,
                            import,
                            RouteSegmentDecoder.DecodeRouteValue(ctx, "branch", branch),
                            WriteAuthorResolver.ResolveWriteAuthor(ctx)),
                        ct);
                    // A successful removal answers 204 with no body.
                    return result.IsSuccess
                        ? Results.NoContent()
                        : result.Error.ToHttpResult();
                })
            .AllowAnonymous()
            .ExcludeFromDescription();

        return group;
    }

    /// <summary>
    /// Maps all Atlas library-import endpoints onto the /app/ group.
    /// </summary>
    /// <param name="app">The endpoint route builder.</param>
    /// <param name="configuration">Configuration used to resolve auth state.</param>
    /// <returns>The endpoint route builder for chaining.</returns>
    public static IEndpointRouteBuilder MapAppLibraryImportsEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        var authEnabled = Selravo.Atlas.Auth.AuthExtensions.IsAuthEnabled(configuration);

        // The group template supplies the branch and library parameters to all three handlers, and
        // the DELETE pattern adds the import segment.
        _ = MapLibraryImportsEndpoints(app.MapGroup("/app/branches/{branch}/libraries/{library}/imports"), authEnabled);

        return app;
    }

    /// <summary>
    /// The read handler has no admin check; any access control comes from the policy attached at
    /// mapping time.
    /// </summary>
    private static async Task<IResult> GetLibraryImports(
        string branch,
        string library,
        HttpContext ctx,
        [FromServices] ISender sender,
        CancellationToken ct)
    {
        // Only the branch is decoded, and the library is passed as bound.
        var result = await sender.Send(new GetLibraryImportsQuery(library, RouteSegmentDecoder.DecodeRouteValue(ctx, "branch", branch)), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }
}
