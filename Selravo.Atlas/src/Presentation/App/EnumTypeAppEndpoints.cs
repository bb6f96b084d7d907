/*
 * Registers the app-facing enum type routes twice, once under a domain and once under a library,
 * each with list, get, create, update and delete. Every handler decodes the branch route value,
 * sends a MediatR query or command and maps the returned Result onto an HTTP response. Writes pass
 * the resolved author identity and wrap their single item in a one-element batch. Reads get the
 * "UiAccess" policy only when authEnabled is true, while writes are marked AllowAnonymous and
 * check admin rights inside the handler instead. Delete outcomes go through ToDeleteResult, which
 * unwraps batch errors and reports blocking dependents.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.EnumTypes;
using Selravo.Atlas.Application.V2.Libraries.EnumTypes;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.V1;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Minimal API endpoints for enum types on the V2 app surface, scoped to a
/// domain or a library. Slim app-shaped responses (bare
/// <see cref="EnumerationType"/> records); writes are admin-gated.
/// </summary>
public static class EnumTypeAppEndpoints
{
    /// <summary>
    /// authEnabled controls two things: whether the four read routes get the UiAccess policy, and
    /// the value each write handler passes to AppAuthGate.RequireAdmin. The same builder is
    /// returned for chaining.
    /// </summary>
    public static IEndpointRouteBuilder MapEnumTypeAppEndpoints(this IEndpointRouteBuilder app, bool authEnabled)
    {
        var domain = app.MapGroup("/app/branches/{branch}/domains/{domain}/enum-types");

        var domainList = domain.MapGet("", async (string domain, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            // The bound branch value is replaced with the one RouteSegmentDecoder derives from the
            // request context. Only branch is re-decoded; domain and name are passed on as bound.
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(new GetDomainEnumTypesQuery(domain, branch), ct);
            // On success the query value is returned with 200. On failure the Result's error is
            // turned into a response by ToHttpResult.
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }).ExcludeFromDescription();

        var domainGet = domain.MapGet("/{name}", async (string domain, string branch, string name, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(new GetDomainEnumTypeQuery(domain, branch, name), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }).ExcludeFromDescription();

        // The policy is attached after both read routes are mapped, so list and get share it. With
        // auth off they stay open.
        if (authEnabled)
        {
            domainList.RequireAuthorization("UiAccess");
            domainGet.RequireAuthorization("UiAccess");
        }

        domain.MapPost("", async (
            string domain, string branch, [FromBody] AddEnumTypeRequest request, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            // These write routes are AllowAnonymous, so endpoint authorization does not run. This
            // in-handler admin check comes first, and its response is returned before any
            // decoding, identity resolution or sending.
            var unauthorized = AppAuthGate.RequireAdmin(context, authEnabled); if (unauthorized is not null) return unauthorized;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var identity = WriteAuthorResolver.ResolveWriteAuthor(context);
            // The command takes a collection, so the one request is wrapped as a single-element
            // list. On success result.Value[0] is the entry for that request, returned with 201
            // Created.
            var result = await sender.Send(new AddDomainEnumTypesCommand(domain, branch, identity, [request]), ct);
            return result.IsSuccess ? Results.Json(result.Value[0], statusCode: StatusCodes.Status201Created) : result.Error.ToHttpResult();
        }).ExcludeFromDescription().AllowAnonymous();

        domain.MapPut("/{name}", async (
            string domain, string branch, string name, [FromBody] UpdateEnumTypeApiRequest update, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            var unauthorized = AppAuthGate.RequireAdmin(context, authEnabled); if (unauthorized is not null) return unauthorized;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var identity = WriteAuthorResolver.ResolveWriteAuthor(context);
            // The route name and the body are paired in one EnumTypeUpdateItem, so the enum type
            // being updated is identified by the URL segment.
            var result = await sender.Send(new UpdateDomainEnumTypesCommand(domain, branch, identity, [new EnumTypeUpdateItem(name, update)]), ct);
            return result.IsSuccess ? Results.Ok(result.Value[0]) : result.Error.ToHttpResult();
        }).ExcludeFromDescription().AllowAnonymous();

        domain.MapDelete("/{name}", async (
            string domain, string branch, string name, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            var unauthorized = AppAuthGate.RequireAdmin(context, authEnabled); if (unauthorized is not null) return unauthorized;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var identity = WriteAuthorResolver.ResolveWriteAuthor(context);
            // The remove command receives a list holding only the route name. The outcome,
            // including batch-wrapped errors, is shaped by ToDeleteResult.
            var result = await sender.Send(new RemoveDomainEnumTypesCommand(domain, branch, identity, [name]), ct);
            return ToDeleteResult(result, name);
        }).ExcludeFromDescription().AllowAnonymous();

        // The library group mirrors the domain group route for route. It differs only in the
        // library-scoped queries and commands it sends.
        var library = app.MapGroup("/app/branches/{branch}/libraries/{library}/enum-types");

        var libraryList = library.MapGet("", async (string library, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(new GetLibraryEnumTypesQuery(library, branch), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }).ExcludeFromDescription();

        var libraryGet = library.MapGet("/{name}", async (string library, string branch, string name, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(new GetLibraryEnumTypeQuery(library, branch, name), ct);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }).ExcludeFromDescription();

        // As with the domain reads, only list and get are policy-bound; the library writes below
        // rely on the in-handler admin check.
        if (authEnabled)
        {
            libraryList.RequireAuthorization("UiAccess");
            libraryGet.RequireAuthorization("UiAccess");
        }

        library.MapPost("", async (
            string library, string branch, [FromBody] AddEnumTypeRequest request, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            var unauthorized = AppAuthGate.RequireAdmin(context, authEnabled); if (unauthorized is not null) return unauthorized;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var identity = WriteAuthorResolver.ResolveWriteAuthor(context);
            var result = await sender.Send(new AddLibraryEnumTypesCommand(library, branch, identity, [request]), ct);
            // Like the domain create, Value[0] is the single added enum type and the status is
            // 201.
            return result.IsSuccess ? Results.Json(result.Value[0], statusCode: StatusCodes.Status201Created) : result.Error.ToHttpResult();
        }).ExcludeFromDescription().AllowAnonymous();

        library.MapPut("/{name}", async (
            string library, string branch, string name, [FromBody] UpdateEnumTypeApiRequest update, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            var unauthorized = AppAuthGate.RequireAdmin(context, authEnabled); if (unauthorized is not null) return unauthorized;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var identity = WriteAuthorResolver.ResolveWriteAuthor(context);
            var result = await sender.Send(new UpdateLibraryEnumTypesCommand(library, branch, identity, [new EnumTypeUpdateItem(name, update)]), ct);
            // Update returns 200 with the first and only updated item.
            return result.IsSuccess ? Results.Ok(result.Value[0]) : result.Error.ToHttpResult();
        }).ExcludeFromDescription().AllowAnonymous();

        library.MapDelete("/{name}", async (
            string library, string branch, string name, HttpContext context, ISender sender, CancellationToken ct) =>
        {
            var unauthorized = AppAuthGate.RequireAdmin(context, authEnabled); if (unauthorized is not null) return unauthorized;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var identity = WriteAuthorResolver.ResolveWriteAuthor(context);
            var result = await sender.Send(new RemoveLibraryEnumTypesCommand(library, branch, identity, [name]), ct);
            return ToDeleteResult(result, name);
        }).ExcludeFromDescription().AllowAnonymous();

        // Returning the builder lets this call be chained with other endpoint registrations.
        return app;
    }

    // Delete over the named list commands: NoContent on success; a batch error is
    // unwrapped to its single inner error before it is mapped onto HTTP.
    private static IResult ToDeleteResult(Result<IReadOnlyList<string>> result, string name)
    {
        // The list of removed names is not used; a successful delete always answers 204 with no
        // body.
        if (result.IsSuccess) return Results.NoContent();
        // Because each delete sends a one-name batch, a failure may arrive wrapped in
        // BatchItemError. Unwrapping exposes the specific error so its type can be matched below.
        // Errors that are not wrapped pass through unchanged.
        var error = result.Error is BatchItemError wrapped ? wrapped.Inner : result.Error;
        if (error is EnumTypeDeleteBlockedError blocked)
        {
            // Report the dependents the same way the V1 surface does.
            var dependents = blocked.Dependents.Select(d => new DeleteBlockedDependent(d.Id, d.Name, d.Kind, d.ReferenceType)).ToList();
            // The message pluralises by count. For a target "Color" with 2 dependents it reads
            // "Cannot delete 'Color' — it is referenced by 2 dependents."; with 1 it ends "1
            // dependent." The target kind is always "enumType".
            return V1Problems.DeleteBlocked(
                new DeleteBlockedTarget(name, "enumType"),
                dependents,
                $"Cannot delete '{name}' — it is referenced by {dependents.Count} {(dependents.Count == 1 ? "dependent" : "dependents")}.");
        }
        // Any other error, unwrapped or not, uses the shared HTTP mapping, as the read and write
        // routes do.
        return error.ToHttpResult();
    }
}
