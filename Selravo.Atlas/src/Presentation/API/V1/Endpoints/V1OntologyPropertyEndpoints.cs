/*
 * Serves the V1 HTTP routes that list, read, create, partially update and delete property
 * definitions under either a domain or a library on a branch. Each handler decodes the branch
 * route value, resolves the write author for mutating calls, sends a query or command through
 * MediatR's ISender, and turns the result into an HTTP response. Single-item writes are wrapped as
 * one-element batches, and the first element of the returned list is unwrapped. Deletes pass
 * through ToDeleteResult, which reshapes a blocked-delete error into the V1 conflict body.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using MediatR;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.Properties;
using Selravo.Atlas.Application.V2.Libraries.Properties;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Configuration;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

public static class V1OntologyPropertyEndpoints
{
    /// <summary>
    /// Extension on IEndpointRouteBuilder that registers ten routes in two groups. The
    /// configuration is used only to pass to RequireAtlasApiAuth on each group.
    /// </summary>
    public static void MapV1PropertyEndpoints(this IEndpointRouteBuilder app, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Auth and the "v1" group name are set on the group, so every route mapped on domainProps
        // inherits them without repeating the calls.
        var domainProps = app.MapGroup("/api/v1/branches/{branch}/domains/{domain}/properties")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        domainProps.MapGet("", GetDomainProperties)
            .WithName("V1GetDomainProperties")
            .Produces<IEnumerable<PropertyDefinition>>(200)
            .ProducesProblem(404)
            .WithSummary("List all properties for a domain on a branch")
            .WithTags("Domain / Properties");

        domainProps.MapGet("/{name}", GetDomainProperty)
            .WithName("V1GetDomainProperty")
            .Produces<PropertyDefinition>(200)
            .ProducesProblem(404)
            .WithSummary("Get a property by local name")
            .WithTags("Domain / Properties");

        // The create route's 201 is produced by AddDomainProperty through Results.Json with an
        // explicit status code.
        domainProps.MapPost("", AddDomainProperty)
            .WithName("V1AddDomainProperty")
            .Produces<PropertyDefinition>(201)
            .ProducesProblem(400)
            .ProducesProblem(404)
            .ProducesProblem(409)
            .WithSummary("Create a property")
            .WithTags("Domain / Properties");

        domainProps.MapPatch("/{name}", UpdateDomainProperty)
            .WithName("V1UpdateDomainProperty")
            .Produces<PropertyDefinition>(200)
            .ProducesProblem(400)
            .ProducesProblem(404)
            .WithSummary("Partial-merge update of a property (unsent fields preserved)")
            .WithTags("Domain / Properties");

        // A blocked delete yields its 409 body from ToDeleteResult, not from the generic error
        // mapping.
        domainProps.MapDelete("/{name}", RemoveDomainProperty)
            .WithName("V1RemoveDomainProperty")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409)
            .WithSummary("Delete a property (409 with dependents when a type still declares it)")
            .WithTags("Domain / Properties");

        // Mirrors the domain group route for route, with {library} in place of {domain}; its
        // handlers differ only in the query and command types they send.
        var libProps = app.MapGroup("/api/v1/branches/{branch}/libraries/{library}/properties")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        libProps.MapGet("", GetLibraryProperties)
            .WithName("V1GetLibraryProperties")
            .Produces<IEnumerable<PropertyDefinition>>(200)
            .ProducesProblem(404)
            .WithSummary("List all properties for a library on a branch")
            .WithTags("Library / Properties");

        libProps.MapGet("/{name}", GetLibraryProperty)
            .WithName("V1GetLibraryProperty")
            .Produces<PropertyDefinition>(200)
            .ProducesProblem(404)
            .WithSummary("Get a property by local name")
            .WithTags("Library / Properties");

        libProps.MapPost("", AddLibraryProperty)
            .WithName("V1AddLibraryProperty")
            .Produces<PropertyDefinition>(201)
            .ProducesProblem(400)
            .ProducesProblem(404)
            .ProducesProblem(409)
            .WithSummary("Create a property")
            .WithTags("Library / Properties");

        libProps.MapPatch("/{name}", UpdateLibraryProperty)
            .WithName("V1UpdateLibraryProperty")
            .Produces<PropertyDefinition>(200)
            .ProducesProblem(400)
            .ProducesProblem(404)
            .WithSummary("Partial-merge update of a property (unsent fields preserved)")
            .WithTags("Library / Properties");

        libProps.MapDelete("/{name}", RemoveLibraryProperty)
            .WithName("V1RemoveLibraryProperty")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409)
            .WithSummary("Delete a property (409 with dependents when a type still declares it)")
            .WithTags("Library / Properties");
    }

    private static async Task<IResult> GetDomainProperties(
        string domain, string branch,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        // Only the branch segment goes through RouteSegmentDecoder, reading from the HttpContext;
        // domain and name are forwarded exactly as the route binding produced them.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var r = await sender.Send(new GetDomainPropertiesQuery(domain, branch), ct);
        // On failure the error's own ToHttpResult chooses the status, for example the 404 declared
        // on the route.
        return r.IsSuccess ? Results.Ok(r.Value) : r.Error.ToHttpResult();
    }

    private static async Task<IResult> GetDomainProperty(
        string domain, string branch, string name,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Forwards the route's name to the query; whether it is found is decided by the handler,
        // and a failure maps through ToHttpResult.
        var r = await sender.Send(new GetDomainPropertyQuery(domain, branch, name), ct);
        return r.IsSuccess ? Results.Ok(r.Value) : r.Error.ToHttpResult();
    }

    private static async Task<IResult> AddDomainProperty(
        string domain, string branch,
        [FromBody] AddPropertyRequest request,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // The resolved author identity travels with the command as claims; read handlers do not
        // resolve it.
        var claims = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The command is batch-shaped, so the single body is wrapped in a one-element collection
        // expression.
        var r = await sender.Send(new AddDomainPropertiesCommand(domain, branch, claims, [request]), ct);
        // Exactly one request was sent, so r.Value[0] is its created definition. Results.Json with
        // statusCode 201 sets no Location header, unlike Results.Created.
        return r.IsSuccess ? Results.Json(r.Value[0], statusCode: 201) : r.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateDomainProperty(
        string domain, string branch, string name,
        [FromBody] UpdatePropertyApiRequest update,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var claims = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The route name and the PATCH body are paired into one PropertyUpdateItem, so the target
        // is taken from the URL rather than the body.
        var r = await sender.Send(new UpdateDomainPropertiesCommand(domain, branch, claims,
            [new PropertyUpdateItem(name, update)]), ct);
        // Returns the single updated definition with 200 rather than the list the batch command
        // produces.
        return r.IsSuccess ? Results.Ok(r.Value[0]) : r.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveDomainProperty(
        string domain, string branch, string name,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var claims = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The name is sent as a one-element list and passed again to ToDeleteResult, which needs
        // it for the conflict message.
        var r = await sender.Send(new RemoveDomainPropertiesCommand(domain, branch, claims, [name]), ct);
        return ToDeleteResult(r, name);
    }

    private static async Task<IResult> GetLibraryProperties(
        string library, string branch,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Same flow as GetDomainProperties, keyed by library instead of domain.
        var r = await sender.Send(new GetLibraryPropertiesQuery(library, branch), ct);
        return r.IsSuccess ? Results.Ok(r.Value) : r.Error.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryProperty(
        string library, string branch, string name,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var r = await sender.Send(new GetLibraryPropertyQuery(library, branch, name), ct);
        return r.IsSuccess ? Results.Ok(r.Value) : r.Error.ToHttpResult();
    }

    private static async Task<IResult> AddLibraryProperty(
        string library, string branch,
        [FromBody] AddPropertyRequest request,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var claims = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Same one-element batch wrapping as AddDomainProperty; a success is unwrapped to
        // r.Value[0] with a 201.
        var r = await sender.Send(new AddLibraryPropertiesCommand(library, branch, claims, [request]), ct);
        return r.IsSuccess ? Results.Json(r.Value[0], statusCode: 201) : r.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateLibraryProperty(
        string library, string branch, string name,
        [FromBody] UpdatePropertyApiRequest update,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var claims = WriteAuthorResolver.ResolveWriteAuthor(context);
        // As in UpdateDomainProperty, the route name is paired with the body so the URL picks the
        // target.
        var r = await sender.Send(new UpdateLibraryPropertiesCommand(library, branch, claims,
            [new PropertyUpdateItem(name, update)]), ct);
        return r.IsSuccess ? Results.Ok(r.Value[0]) : r.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveLibraryProperty(
        string library, string branch, string name,
        HttpContext context,
        ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var claims = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Shares ToDeleteResult with the domain delete, so both routes return the same conflict
        // body shape.
        var r = await sender.Send(new RemoveLibraryPropertiesCommand(library, branch, claims, [name]), ct);
        return ToDeleteResult(r, name);
    }

    /// <summary>
    /// Translates a V2 batch delete result into the V1 endpoint's contract:
    /// 204 on success, 409 with V1 problem body (kind=entity for legacy "type" dependents)
    /// on blocked, otherwise the error's own HTTP result.
    /// </summary>
    private static IResult ToDeleteResult(
        Selravo.Core.Domain.Abstractions.Result<IReadOnlyList<string>> result,
        string name)
    {
        // On success the returned list of strings is ignored and the response is always 204 with
        // no body.
        if (result.IsSuccess)
        {
            return Results.NoContent();
        }

        // A batch failure may wrap the per-item error in BatchItemError; one level is unwrapped so
        // a PropertyDeleteBlockedError inside it still matches the check below.
        var error = result.Error is Selravo.Atlas.Application.V2.BatchItemError bie ? bie.Inner : result.Error;
        // Any error other than a blocked delete, wrapped or not, uses its own HTTP mapping.
        if (error is not Selravo.Atlas.Application.V2.PropertyDeleteBlockedError blocked)
        {
            return error.ToHttpResult();
        }

        // Id, Name and ReferenceType are copied unchanged. Only Kind is rewritten: "type" becomes
        // "entity", and any other kind passes through as is.
        var dependents = blocked.Dependents
            .Select(d => new DeleteBlockedDependent(
                Id: d.Id,
                Name: d.Name,
                Kind: d.Kind == "type" ? "entity" : d.Kind,
                ReferenceType: d.ReferenceType))
            .ToList();

        var targetName = name;
        // The count covers every dependent after mapping, whatever its kind. One dependent gives
        // "declared on 1 type.", and three give "declared on 3 types."
        var message = $"Cannot delete '{targetName}' — it is declared on {dependents.Count} " +
                      $"{(dependents.Count == 1 ? "type" : "types")}. Detach from those types first.";

        // The target is labelled with kind "property", and V1Problems.DeleteBlocked builds the
        // problem response from the target, the mapped dependents and the message.
        return V1Problems.DeleteBlocked(
            new DeleteBlockedTarget(targetName, "property"),
            dependents,
            message);
    }
}
