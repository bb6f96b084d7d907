/*
 * Lists, adds and removes a domain's library imports on a branch, under
 * /app/branches/{branch}/domains/{domain}/imports. MapAppDomainImportsEndpoints reads the auth
 * switch from configuration and builds the group, then MapDomainImportsEndpoints attaches a GET, a
 * POST and a DELETE. The GET relies on the "UiAccess" policy when auth is on. The write routes are
 * anonymous at the routing level and check admin rights inside the handler instead. Every handler
 * decodes the branch route value through RouteSegmentDecoder and sends a MediatR request, and the
 * write commands also carry the author from WriteAuthorResolver.
 */
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Routing;
using Selravo.Atlas.Application.Domains.Imports;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Endpoints;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Per-domain imports endpoints. Lists, adds, and removes library imports.
/// </summary>
public static class AppDomainImportsEndpoints
{
    /// <summary>
    /// Maps routes onto an existing <paramref name="group"/>. The caller
    /// is responsible for creating the parent
    /// <c>/app/branches/{branch}/domains/{domain}/imports</c> group; this
    /// method only attaches endpoints to the received group.
    /// </summary>
    public static RouteGroupBuilder MapDomainImportsEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // The empty pattern maps the list onto the group root itself.
        var list = group.MapGet("", GetDomainImports)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            list.RequireAuthorization("UiAccess");
        }

        // Write-ops: admin gate. See AppAuthGate.RequireAdmin.
        group.MapPost("", async (string branch, string domain, AddV1ImportRequest body, [FromServices] ISender sender, HttpContext ctx, CancellationToken ct) =>
        {
            // A non-null result means the caller is not allowed, and it is returned before any
            // command is sent, so nothing is written.
            var forbidden = AppAuthGate.RequireAdmin(ctx, authEnabled);
            if (forbidden != null) return forbidden;
            var result = await sender.Send(new AddDomainImportCommand(
                domain, body.Library, RouteSegmentDecoder.DecodeRouteValue(ctx, "branch", branch), WriteAuthorResolver.ResolveWriteAuthor(ctx)), ct);
            // Success answers 201 with the created value as JSON, without a Location header.
            return result.IsSuccess ? Results.Json(result.Value!, statusCode: 201) : result.Error.ToHttpResult();
        }).AllowAnonymous().ExcludeFromDescription();

        group.MapDelete("/{library}", async (string branch, string domain, string library, [FromServices] ISender sender, HttpContext ctx, CancellationToken ct) =>
        {
            var forbidden = AppAuthGate.RequireAdmin(ctx, authEnabled);
            if (forbidden != null) return forbidden;
            // The library segment is passed as bound, unlike branch, which is decoded first.
            var result = await sender.Send(new RemoveDomainImportCommand(
                domain, library, RouteSegmentDecoder.DecodeRouteValue(ctx, "branch", branch), WriteAuthorResolver.ResolveWriteAuthor(ctx)), ct);
            // Removal answers 204 with no body on success.
            return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
        }).AllowAnonymous().ExcludeFromDescription();

        return group;
    }

    private static async Task<IResult> GetDomainImports(
        string branch,
        string domain,
        HttpContext ctx,
        [FromServices] ISender sender,
        CancellationToken ct)
    {
        // Reading has no admin gate; when auth is on, only the "UiAccess" policy applies.
        var result = await sender.Send(new GetDomainImportsQuery(domain, RouteSegmentDecoder.DecodeRouteValue(ctx, "branch", branch)), ct);
        return result.IsSuccess ? Results.Ok(result.Value!) : result.Error.ToHttpResult();
    }

    public static IEndpointRouteBuilder MapAppDomainImportsEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        bool authEnabled = AuthExtensions.IsAuthEnabled(configuration);

        var group = app.MapGroup("/app/branches/{branch}/domains/{domain}/imports");
        MapDomainImportsEndpoints(group, authEnabled);

        return app;
    }
}
