/*
 * Maps the app-facing HTTP routes for data types in two parallel route groups, one scoped to a
 * domain and one to a library within a branch. Reads (list and get by name) are named handlers
 * that take the "UiAccess" policy only when auth is enabled. Writes are inline lambdas marked
 * AllowAnonymous that run their own admin check through AppAuthGate. Each write then decodes the
 * branch, resolves an author and sends a one-item batch command through MediatR. Deletes go
 * through ToDeleteResult, which turns a blocked delete into a problem response listing the
 * dependents, and every route is left out of API descriptions.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http.HttpResults;

using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.DataTypes;
using Selravo.Atlas.Application.V2.Libraries.DataTypes;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.V1;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.App;

public static class DataTypeAppEndpoints
{
    /// <summary>
    /// When authEnabled is false, the read routes get no policy and the same flag is passed to
    /// every RequireAdmin call, so both kinds of check follow this one switch.
    /// </summary>
    public static IEndpointRouteBuilder MapDataTypeAppEndpoints(this IEndpointRouteBuilder app, bool authEnabled)
    {
        var domain = app.MapGroup("/app/branches/{branch}/domains/{domain}/data-types");
        // The builders are kept in variables so the policy can be attached afterwards, only when
        // auth is enabled.
        var domainList = domain.MapGet("", ListDomain).ExcludeFromDescription();
        var domainGet = domain.MapGet("/{name}", GetByNameDomain).ExcludeFromDescription();
        if (authEnabled)
        {
            domainList.RequireAuthorization("UiAccess");
            domainGet.RequireAuthorization("UiAccess");
        }
        // The write lambdas capture authEnabled, and AllowAnonymous skips endpoint-level
        // authorization, so the RequireAdmin call inside the body is the only gate on these
        // routes.
        domain.MapPost("", async (string domain, string branch,
            [Microsoft.AspNetCore.Mvc.FromBody] AddDataTypeRequest request,
            HttpContext context,
            ISender sender, CancellationToken ct) =>
        {
            // A non-null result from the gate is returned as the response, so no command is sent
            // and no author is resolved for a rejected caller.
            var auth = AppAuthGate.RequireAdmin(context, authEnabled); if (auth != null) return auth;
            // Only the branch value is passed back through RouteSegmentDecoder; domain and name
            // are used exactly as model binding supplied them.
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var author = WriteAuthorResolver.ResolveWriteAuthor(context);
            // The request is wrapped in a one-element batch, so on success Value[0] is the single
            // created item, returned with status 201.
            var result = await sender.Send(new AddDomainDataTypesCommand(domain, branch, author, [request]), ct);
            return result.IsSuccess ? Results.Json(result.Value[0], statusCode: 201) : result.Error.ToHttpResult();
        }).ExcludeFromDescription().AllowAnonymous();
        domain.MapPut("/{name}", async (string domain, string branch, string name,
            [Microsoft.AspNetCore.Mvc.FromBody] UpdateDataTypeApiRequest update,
            HttpContext context,
            ISender sender, CancellationToken ct) =>
        {
            var auth = AppAuthGate.RequireAdmin(context, authEnabled); if (auth != null) return auth;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var author = WriteAuthorResolver.ResolveWriteAuthor(context);
            // The route name and the body are paired into one update item, so the name in the URL
            // selects which data type the body changes.
            var result = await sender.Send(new UpdateDomainDataTypesCommand(domain, branch, author,
                [new DataTypeUpdateItem(name, update)]), ct);
            // Success returns 200 with the first and only updated item.
            return result.IsSuccess ? Results.Ok(result.Value[0]) : result.Error.ToHttpResult();
        }).ExcludeFromDescription().AllowAnonymous();
        domain.MapDelete("/{name}", async (string domain, string branch, string name,
            HttpContext context,
            ISender sender, CancellationToken ct) =>
        {
            var auth = AppAuthGate.RequireAdmin(context, authEnabled); if (auth != null) return auth;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var author = WriteAuthorResolver.ResolveWriteAuthor(context);
            // The name is sent as a one-element removal list, matching the single-item assumption
            // in ToDeleteResult.
            var result = await sender.Send(new RemoveDomainDataTypesCommand(domain, branch, author, [name]), ct);
            return ToDeleteResult(result, name);
        }).ExcludeFromDescription().AllowAnonymous();

        // The library group mirrors the domain group line for line, differing only in its route
        // prefix and the library-specific queries and commands.
        var library = app.MapGroup("/app/branches/{branch}/libraries/{library}/data-types");
        var libraryList = library.MapGet("", ListLibrary).ExcludeFromDescription();
        var libraryGet = library.MapGet("/{name}", GetByNameLibrary).ExcludeFromDescription();
        if (authEnabled)
        {
            libraryList.RequireAuthorization("UiAccess");
            libraryGet.RequireAuthorization("UiAccess");
        }
        library.MapPost("", async (string library, string branch,
            [Microsoft.AspNetCore.Mvc.FromBody] AddDataTypeRequest request,
            HttpContext context,
            ISender sender, CancellationToken ct) =>
        {
            var auth = AppAuthGate.RequireAdmin(context, authEnabled); if (auth != null) return auth;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var author = WriteAuthorResolver.ResolveWriteAuthor(context);
            var result = await sender.Send(new AddLibraryDataTypesCommand(library, branch, author, [request]), ct);
            return result.IsSuccess ? Results.Json(result.Value[0], statusCode: 201) : result.Error.ToHttpResult();
        }).ExcludeFromDescription().AllowAnonymous();
        library.MapPut("/{name}", async (string library, string branch, string name,
            [Microsoft.AspNetCore.Mvc.FromBody] UpdateDataTypeApiRequest update,
            HttpContext context,
            ISender sender, CancellationToken ct) =>
        {
            var auth = AppAuthGate.RequireAdmin(context, authEnabled); if (auth != null) return auth;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var author = WriteAuthorResolver.ResolveWriteAuthor(context);
            var result = await sender.Send(new UpdateLibraryDataTypesCommand(library, branch, author,
                [new DataTypeUpdateItem(name, update)]), ct);
            return result.IsSuccess ? Results.Ok(result.Value[0]) : result.Error.ToHttpResult();
        }).ExcludeFromDescription().AllowAnonymous();
        library.MapDelete("/{name}", async (string library, string branch, string name,
            HttpContext context,
            ISender sender, CancellationToken ct) =>
        {
            var auth = AppAuthGate.RequireAdmin(context, authEnabled); if (auth != null) return auth;
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var author = WriteAuthorResolver.ResolveWriteAuthor(context);
            var result = await sender.Send(new RemoveLibraryDataTypesCommand(library, branch, author, [name]), ct);
            return ToDeleteResult(result, name);
        }).ExcludeFromDescription().AllowAnonymous();

        return app;
    }

    // Unwrap the single-item command result into a 204 or an error response;
    // a blocked delete lists the dependents that still refer to the data type.
    private static IResult ToDeleteResult(Result<IReadOnlyList<string>> result, string name)
    {
        // On success the list of removed names is discarded and the reply is 204 with no body.
        if (result.IsSuccess) return Results.NoContent();

        // A batch failure may arrive wrapped in a BatchItemError, so its Inner error is unwrapped
        // first; otherwise a wrapped blocked-delete error would fall through to the generic
        // mapping below.
        var error = result.Error is BatchItemError item ? item.Inner : result.Error;
        if (error is not DataTypeDeleteBlockedError blocked)
            return error.ToHttpResult();

        // Each domain dependent is copied into the response shape with its id, name, kind and
        // reference type.
        var dependents = blocked.Dependents
            .Select(d => new DeleteBlockedDependent(d.Id, d.Name, d.Kind, d.ReferenceType))
            .ToList();
        // "dataType" is the target kind reported for both domain and library deletes.
        var target = new DeleteBlockedTarget(name, "dataType");
        // The message picks singular or plural from the count: for name Money with one dependent
        // it reads "Cannot delete 'Money' — it is referenced by 1 dependent.", and with three it
        // ends "3 dependents."
        return V1Problems.DeleteBlocked(target, dependents,
            $"Cannot delete '{name}' — it is referenced by {dependents.Count} " +
            $"{(dependents.Count == 1 ? "dependent" : "dependents")}.");
    }

    /// <summary>
    /// Read handlers do no admin check; any restriction comes from the policy attached when the
    /// routes are mapped.
    /// </summary>
    internal static async Task<IResult> ListDomain(string domain, string branch,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetDomainDataTypesQuery(domain, branch), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    /// <summary>
    /// A lookup that fails, for example an unknown name, is returned through the error's own HTTP
    /// mapping rather than a fixed status.
    /// </summary>
    internal static async Task<IResult> GetByNameDomain(string domain, string branch, string name,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetDomainDataTypeQuery(domain, branch, name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Same flow as ListDomain, scoped to a library instead of a domain.
    /// </summary>
    internal static async Task<IResult> ListLibrary(string library, string branch,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetLibraryDataTypesQuery(library, branch), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Same flow as GetByNameDomain, scoped to a library; only the branch is decoded before the
    /// query is sent.
    /// </summary>
    internal static async Task<IResult> GetByNameLibrary(string library, string branch, string name,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetLibraryDataTypeQuery(library, branch, name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }
}
