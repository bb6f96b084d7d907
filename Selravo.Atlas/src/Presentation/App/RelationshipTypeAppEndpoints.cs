/*
 * Exposes relationship-type endpoints under /app, for both domains and libraries, scoped to a
 * branch. Every route hands its work to MediatR, either as a query or as a command, and converts
 * the Result into an HTTP response. The read routes get the "UiAccess" policy at mapping time, and
 * only when auth is enabled. The write routes are marked AllowAnonymous at routing level and
 * instead check admin rights inside each handler through RequireAdmin. Write handlers wrap their
 * single item in a one-element batch command and return the first element of the result.
 */
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Application.V2.Domains.Relationships;
using Selravo.Atlas.Application.V2.Libraries.Relationships;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Holds the route mapping extension together with the private handlers those routes bind to.
/// </summary>
public static class RelationshipTypeAppEndpoints
{
    /// <summary>
    /// Maps ten routes: list, get, add, update and remove, for domains and for libraries. It
    /// returns the same builder so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapRelationshipTypeAppEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // Read once at startup, so the policies on the GET routes are fixed for the life of the
        // app. The write handlers re-read this flag on every request instead.
        var enabled = configuration.IsAuthEnabled();
        // Prefixes every route below, so the domain list route is
        // /app/branches/{branch}/domains/{domain}/relationship-types.
        var group = app.MapGroup("/app");

        // ---------------------------------------------------------
        // Domain relationship types
        // ---------------------------------------------------------

        var domainRelTypesGet = group.MapGet("/branches/{branch}/domains/{domain}/relationship-types",
                (string domain, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
                    GetDomainRelationshipTypes(domain, RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch), sender, ct))
            .ExcludeFromDescription();
        // When auth is disabled, no policy is attached and the list route accepts any caller.
        if (enabled) domainRelTypesGet.RequireAuthorization("UiAccess");

        // The GET lambdas decode the branch value before calling the handler. The write handlers
        // are bound directly and do that decoding themselves.
        var domainRelTypeGet = group.MapGet("/branches/{branch}/domains/{domain}/relationship-types/{name}",
                (string domain, string branch, string name, HttpContext context, ISender sender, CancellationToken ct) =>
                    GetDomainRelationshipType(domain, RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch), name, sender, ct))
            .ExcludeFromDescription();
        // Same conditional policy as the list route above.
        if (enabled) domainRelTypeGet.RequireAuthorization("UiAccess");

        // Routing adds no authorization requirement here. The admin check happens inside
        // AddDomainRelationshipType before any command is sent.
        group.MapPost("/branches/{branch}/domains/{domain}/relationship-types", AddDomainRelationshipType)
            .AllowAnonymous()
            .ExcludeFromDescription();

        // {name} selects the relationship type, and the JSON body carries the changes.
        group.MapPatch("/branches/{branch}/domains/{domain}/relationship-types/{name}", UpdateDomainRelationshipType)
            .AllowAnonymous()
            .ExcludeFromDescription();

        // Carries no body; the name from the route is the only item removed.
        group.MapDelete("/branches/{branch}/domains/{domain}/relationship-types/{name}", RemoveDomainRelationshipType)
            .AllowAnonymous()
            .ExcludeFromDescription();

        // ---------------------------------------------------------
        // Library relationship types
        // ---------------------------------------------------------

        var libRelTypesGet = group.MapGet("/branches/{branch}/libraries/{library}/relationship-types",
                (string library, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
                    GetLibraryRelationshipTypes(library, RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch), sender, ct))
            .ExcludeFromDescription();
        // Mirrors the domain list route, keyed by library instead of domain.
        if (enabled) libRelTypesGet.RequireAuthorization("UiAccess");

        // Same shape as the domain single-item GET, with the branch decoded inline.
        var libRelTypeGet = group.MapGet("/branches/{branch}/libraries/{library}/relationship-types/{name}",
                (string library, string branch, string name, HttpContext context, ISender sender, CancellationToken ct) =>
                    GetLibraryRelationshipType(library, RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch), name, sender, ct))
            .ExcludeFromDescription();
        if (enabled) libRelTypeGet.RequireAuthorization("UiAccess");

        // Library writes follow the domain pattern: anonymous at routing level, with admin rights
        // checked in the handler.
        group.MapPost("/branches/{branch}/libraries/{library}/relationship-types", AddLibraryRelationshipType)
            .AllowAnonymous()
            .ExcludeFromDescription();

        group.MapPatch("/branches/{branch}/libraries/{library}/relationship-types/{name}", UpdateLibraryRelationshipType)
            .AllowAnonymous()
            .ExcludeFromDescription();

        group.MapDelete("/branches/{branch}/libraries/{library}/relationship-types/{name}", RemoveLibraryRelationshipType)
            .AllowAnonymous()
            .ExcludeFromDescription();

        return app;
    }

    // -------- Relationship handlers --------

    private static async Task<IResult> GetDomainRelationshipTypes(string domain, string branch, ISender sender, CancellationToken ct)
    {
        // On success the query value is serialized with 200. On failure, Error is assumed non-null
        // and ToHttpResult chooses the status.
        var result = await sender.Send(new GetDomainRelationshipsQuery(domain, branch), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error!.ToHttpResult();
    }

    private static async Task<IResult> GetDomainRelationshipType(string domain, string branch, string name, ISender sender, CancellationToken ct)
    {
        // Looks up a single relationship type by domain, branch and name.
        var result = await sender.Send(new GetDomainRelationshipQuery(domain, branch, name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error!.ToHttpResult();
    }

    /// <summary>
    /// Auth is checked first, before the branch is decoded or the author resolved, so a rejected
    /// call never reaches the mediator.
    /// </summary>
    private static async Task<IResult> AddDomainRelationshipType(string domain, string branch,
        [FromBody] AddRelationshipRequest request, HttpContext context, ISender sender, CancellationToken ct)
    {
        var authReject = RequireAdmin(context);
        if (authReject is not null) return authReject;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        // The author is taken from the request context and passed with the command for the write.
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The command takes a list, so the single request becomes a one-element batch.
        var result = await sender.Send(new AddDomainRelationshipsCommand(domain, branch, author, [request]), ct);
        // Index 0 is the one added item, returned as JSON with 201 and no Location header.
        return result.IsSuccess ? Results.Json(result.Value![0], statusCode: 201) : result.Error!.ToHttpResult();
    }

    private static async Task<IResult> UpdateDomainRelationshipType(string domain, string branch, string name,
        [FromBody] UpdateRelationshipApiRequest update, HttpContext context, ISender sender, CancellationToken ct)
    {
        var authReject = RequireAdmin(context);
        if (authReject is not null) return authReject;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The route name and the body are paired in a RelationshipUpdateItem, so the body itself
        // does not need to name the type.
        var result = await sender.Send(
            new UpdateDomainRelationshipsCommand(domain, branch, author, [new RelationshipUpdateItem(name, update)]), ct);
        // Returns the single updated item with 200.
        return result.IsSuccess ? Results.Ok(result.Value![0]) : result.Error!.ToHttpResult();
    }

    private static async Task<IResult> RemoveDomainRelationshipType(string domain, string branch, string name,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        var authReject = RequireAdmin(context);
        if (authReject is not null) return authReject;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The name is sent as a one-element list of names to remove.
        var result = await sender.Send(new RemoveDomainRelationshipsCommand(domain, branch, author, [name]), ct);
        // Success yields 204 with an empty body; the removed item is not echoed back.
        return result.IsSuccess ? Results.NoContent() : result.Error!.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryRelationshipTypes(string library, string branch, ISender sender, CancellationToken ct)
    {
        // Same flow as the domain list query, keyed by library.
        var result = await sender.Send(new GetLibraryRelationshipsQuery(library, branch), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error!.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryRelationshipType(string library, string branch, string name, ISender sender, CancellationToken ct)
    {
        // Fetches one library relationship type by library, branch and name.
        var result = await sender.Send(new GetLibraryRelationshipQuery(library, branch, name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error!.ToHttpResult();
    }

    private static async Task<IResult> AddLibraryRelationshipType(string library, string branch,
        [FromBody] AddRelationshipRequest request, HttpContext context, ISender sender, CancellationToken ct)
    {
        // As with the domain writes, rejection happens before decoding or author resolution.
        var authReject = RequireAdmin(context);
        if (authReject is not null) return authReject;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Wraps the request in a one-element batch; the created item comes back at index 0.
        var result = await sender.Send(new AddLibraryRelationshipsCommand(library, branch, author, [request]), ct);
        return result.IsSuccess ? Results.Json(result.Value![0], statusCode: 201) : result.Error!.ToHttpResult();
    }

    private static async Task<IResult> UpdateLibraryRelationshipType(string library, string branch, string name,
        [FromBody] UpdateRelationshipApiRequest update, HttpContext context, ISender sender, CancellationToken ct)
    {
        var authReject = RequireAdmin(context);
        if (authReject is not null) return authReject;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Pairs the route name with the update body, as the domain update does.
        var result = await sender.Send(
            new UpdateLibraryRelationshipsCommand(library, branch, author, [new RelationshipUpdateItem(name, update)]), ct);
        // Returns the first, and only, updated item with 200.
        return result.IsSuccess ? Results.Ok(result.Value![0]) : result.Error!.ToHttpResult();
    }

    private static async Task<IResult> RemoveLibraryRelationshipType(string library, string branch, string name,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        // Admin gate first; if it returns a result, the remove is not attempted.
        var authReject = RequireAdmin(context);
        if (authReject is not null) return authReject;
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);

        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Removes a single named type through the batch command.
        var result = await sender.Send(new RemoveLibraryRelationshipsCommand(library, branch, author, [name]), ct);
        // Returns 204 on success; any error is mapped by ToHttpResult.
        return result.IsSuccess ? Results.NoContent() : result.Error!.ToHttpResult();
    }

    /// <summary>
    /// Returns null when the caller may proceed, or an IResult that the handler returns as-is.
    /// Configuration is resolved per request from RequestServices. GetRequiredService throws if
    /// IConfiguration is not registered.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx)
    {
        var config = ctx.RequestServices.GetRequiredService<IConfiguration>();
        // The auth-enabled flag is evaluated on each call and passed to AppAuthGate, so the gate
        // knows whether auth is on.
        return AppAuthGate.RequireAdmin(ctx, config.IsAuthEnabled());
    }
}
