/*
 * Exposes HTTP endpoints to list, read, create, partially update and delete relationship types,
 * under two route groups: one for a domain on a branch and one for a library on a branch. Every
 * handler first runs the branch route value through RouteSegmentDecoder and then sends a MediatR
 * query or command through ISender. A successful result becomes a 200, 201 or 204 response, and a
 * failure goes through ToHttpResult. Write handlers also resolve an author from the request. The
 * commands take collections, so each single item is wrapped in a one-element collection and the
 * first element of the result is returned.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.Relationships;
using Selravo.Atlas.Application.V2.Libraries.Relationships;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

public static class V1OntologyRelationshipTypeEndpoints
{
    /// <summary>
    /// Called once at startup; configuration is passed only to RequireAtlasApiAuth, so every route
    /// in both groups requires the same API auth. The Produces and ProducesProblem calls only add
    /// endpoint metadata; the status codes actually returned come from the handlers and
    /// ToHttpResult.
    /// </summary>
    public static void MapV1RelationshipTypeEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The {branch} and {domain} placeholders bind by name to the handlers' string parameters,
        // so renaming a placeholder breaks binding unless the parameter is renamed too.
        var domain = app.MapGroup("/api/v1/branches/{branch}/domains/{domain}/relationship-types").WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        // An empty pattern maps the handler to the group root itself.
        domain.MapGet("", GetDomainRelationshipTypes)
            .WithName("V1GetDomainRelationshipTypes")
            .Produces<IEnumerable<RelationshipDefinition>>().ProducesProblem(404)
            .WithSummary("List all relationship types for a domain on a branch").WithTags("Domain / Relationship Types");

        // {name} binds to the handlers' name parameter, the local name of the relationship type
        // within the domain.
        domain.MapGet("/{name}", GetDomainRelationshipType)
            .WithName("V1GetDomainRelationshipType")
            .Produces<RelationshipDefinition>().ProducesProblem(404)
            .WithSummary("Get a relationship type by local name").WithTags("Domain / Relationship Types");

        // The body binds to AddRelationshipRequest; validation and conflict detection (400, 409)
        // happen behind the command, not in this file.
        domain.MapPost("", AddDomainRelationshipType)
            .WithName("V1AddDomainRelationshipType")
            .Produces<RelationshipDefinition>(StatusCodes.Status201Created).ProducesProblem(400).ProducesProblem(404).ProducesProblem(409)
            .WithSummary("Create a relationship type").WithTags("Domain / Relationship Types");

        // This handler does not merge fields; it forwards the body with the route name, and any
        // merge of unsent fields happens after the command is sent.
        domain.MapPatch("/{name}", UpdateDomainRelationshipType)
            .WithName("V1UpdateDomainRelationshipType")
            .Produces<RelationshipDefinition>().ProducesProblem(400).ProducesProblem(404)
            .WithSummary("Partial-merge update of a relationship type (unsent fields preserved)").WithTags("Domain / Relationship Types");

        // Deletion returns an empty 204 on success; 409 is listed as a possible problem response
        // for this route.
        domain.MapDelete("/{name}", RemoveDomainRelationshipType)
            .WithName("V1RemoveDomainRelationshipType")
            .Produces(StatusCodes.Status204NoContent).ProducesProblem(404).ProducesProblem(409)
            .WithSummary("Delete a relationship type").WithTags("Domain / Relationship Types");

        // --- library relationship types ---

        var lib = app.MapGroup("/api/v1/branches/{branch}/libraries/{library}/relationship-types").WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        // Mirrors the domain group; only the scope segment {library} and the query and command
        // types differ.
        lib.MapGet("", GetLibraryRelationshipTypes)
            .WithName("V1GetLibraryRelationshipTypes")
            .Produces<IEnumerable<RelationshipDefinition>>().ProducesProblem(404)
            .WithSummary("List all relationship types for a library on a branch").WithTags("Library / Relationship Types");

        lib.MapGet("/{name}", GetLibraryRelationshipType)
            .WithName("V1GetLibraryRelationshipType")
            .Produces<RelationshipDefinition>().ProducesProblem(404)
            .WithSummary("Get a relationship type by local name").WithTags("Library / Relationship Types");

        lib.MapPost("", AddLibraryRelationshipType)
            .WithName("V1AddLibraryRelationshipType")
            .Produces<RelationshipDefinition>(StatusCodes.Status201Created).ProducesProblem(400).ProducesProblem(404).ProducesProblem(409)
            .WithSummary("Create a relationship type").WithTags("Library / Relationship Types");

        lib.MapPatch("/{name}", UpdateLibraryRelationshipType)
            .WithName("V1UpdateLibraryRelationshipType")
            .Produces<RelationshipDefinition>().ProducesProblem(400).ProducesProblem(404)
            .WithSummary("Partial-merge update of a relationship type (unsent fields preserved)").WithTags("Library / Relationship Types");

        lib.MapDelete("/{name}", RemoveLibraryRelationshipType)
            .WithName("V1RemoveLibraryRelationshipType")
            .Produces(StatusCodes.Status204NoContent).ProducesProblem(404).ProducesProblem(409)
            .WithSummary("Delete a relationship type").WithTags("Library / Relationship Types");
    }

    // --- handler implementations ---

    private static async Task<IResult> GetDomainRelationshipTypes(
        string domain,
        string branch,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        // Replaces the model-bound branch with the value RouteSegmentDecoder derives from the
        // context and the "branch" route key; every handler does this before branch is used.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetDomainRelationshipsQuery(domain, branch), ct);
        // On success the result's Value is serialized as the 200 body; otherwise the result's
        // Error picks the problem response.
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetDomainRelationshipType(
        string domain,
        string branch,
        string name,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // domain, branch and name go to the query in that order, matching its parameter order.
        var result = await sender.Send(new GetDomainRelationshipQuery(domain, branch, name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddDomainRelationshipType(
        string domain,
        string branch,
        [FromBody] AddRelationshipRequest request,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Only the write handlers resolve an author; it is passed into the command alongside
        // domain and branch.
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // [request] builds a one-element collection, so the batch command handles a single create.
        var result = await sender.Send(
            new AddDomainRelationshipsCommand(domain, branch, author, [request]), ct);
        // Results.Json with an explicit 201 sets the status code but adds no Location header,
        // unlike Results.Created. Value[0] is the definition for the one submitted request.
        return result.IsSuccess
            ? Results.Json(result.Value[0], statusCode: StatusCodes.Status201Created)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateDomainRelationshipType(
        string domain,
        string branch,
        string name,
        [FromBody] UpdateRelationshipApiRequest update,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The route name and the PATCH body are paired into one RelationshipUpdateItem, so the
        // name in the URL picks the target and the body carries the changes.
        var result = await sender.Send(
            new UpdateDomainRelationshipsCommand(domain, branch, author,
                [new RelationshipUpdateItem(name, update)]), ct);
        // Returns 200 with the first result entry, the updated definition for the single item
        // sent.
        return result.IsSuccess ? Results.Ok(result.Value[0]) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveDomainRelationshipType(
        string domain,
        string branch,
        string name,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The single route name is wrapped in a one-element list for the batch remove command.
        var result = await sender.Send(
            new RemoveDomainRelationshipsCommand(domain, branch, author, [name]), ct);
        // Success returns 204 with no body; the command's result value is not used.
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryRelationshipTypes(
        string library,
        string branch,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Same flow as the domain list handler, but scoped by library.
        var result = await sender.Send(new GetLibraryRelationshipsQuery(library, branch), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryRelationshipType(
        string library,
        string branch,
        string name,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // The library, branch and name order matches the query's parameters, as in the domain
        // variant.
        var result = await sender.Send(new GetLibraryRelationshipQuery(library, branch, name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddLibraryRelationshipType(
        string library,
        string branch,
        [FromBody] AddRelationshipRequest request,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Wraps the single library request in a one-element collection, as in the domain create
        // handler.
        var result = await sender.Send(
            new AddLibraryRelationshipsCommand(library, branch, author, [request]), ct);
        // Responds 201 with the first created definition and no Location header, like the domain
        // variant.
        return result.IsSuccess
            ? Results.Json(result.Value[0], statusCode: StatusCodes.Status201Created)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateLibraryRelationshipType(
        string library,
        string branch,
        string name,
        [FromBody] UpdateRelationshipApiRequest update,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Builds one update item from the route name and body for the library batch update
        // command.
        var result = await sender.Send(
            new UpdateLibraryRelationshipsCommand(library, branch, author,
                [new RelationshipUpdateItem(name, update)]), ct);
        return result.IsSuccess ? Results.Ok(result.Value[0]) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveLibraryRelationshipType(
        string library,
        string branch,
        string name,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Removes the single named library relationship type through a one-element list, as in the
        // domain variant.
        var result = await sender.Send(
            new RemoveLibraryRelationshipsCommand(library, branch, author, [name]), ct);
        // Success yields an empty 204; a failure maps through ToHttpResult like every other
        // handler here.
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }
}
