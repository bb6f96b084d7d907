/*
 * Maps fourteen HTTP routes for entity types, seven under a domain path and seven mirroring them
 * under a library path, and turns each request into a MediatR query or command sent through
 * ISender. Every handler first replaces the bound branch value with the result of
 * RouteSegmentDecoder.DecodeRouteValue for the current HttpContext. Write handlers then resolve an
 * author from the same context. The returned Result becomes a 200, 201 or 204 response on success,
 * or is handed to ToHttpResult on failure. Single-item writes reuse the batch commands by wrapping
 * the one request in a list and reading entry 0 of the reply, and the static class keeps no state
 * between calls.
 */
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.Nodes;
using Selravo.Atlas.Application.V2.Libraries.Nodes;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

/// <summary>
/// V1 endpoints for entity types at both scope-groups.
///
/// 7 endpoints per scope:
///   - list: GET    {branch}/domains/{domain}/entity-types
///   - get:  GET    {branch}/domains/{domain}/entity-types/{name}
///   - add:  POST   {branch}/domains/{domain}/entity-types
///   - edit: PATCH  {branch}/domains/{domain}/entity-types/{name}
///   - rem:  DELETE {branch}/domains/{domain}/entity-types/{name}
///   - attach-prop: PUT    {branch}/domains/{domain}/entity-types/{name}/properties/{property}
///   - detach-prop: DELETE {branch}/domains/{domain}/entity-types/{name}/properties/{property}
///
///   Library equivalents at: .../{branch}/libraries/{library}/entity-types etc.
///
/// Delegates to v2 handlers. Response shape is NodeDefinition with string NodeKind.
/// </summary>
public static class V1OntologyEntityTypeEndpoints
{
    /// <summary>
    /// Each group applies WithGroupName("v1") and RequireAtlasApiAuth(configuration) once, so every
    /// route mapped on it inherits both. The {branch}, {domain} and {library} placeholders in the
    /// group prefix bind by name to the handlers' string parameters of the same name.
    /// </summary>
    public static void MapV1EntityTypeEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // Domain scope (7 routes)
        var domainGroup = app.MapGroup("/api/v1/branches/{branch}/domains/{domain}/entity-types")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        // The empty pattern maps the group prefix itself. Produces and ProducesProblem only add
        // endpoint metadata for API descriptions; they do not limit which status codes the handler
        // can actually return.
        domainGroup.MapGet("", GetDomainEntityTypes)
            .WithName("V1GetDomainEntityTypes")
            .WithSummary("List all entity types for a domain on a branch (NodeKind as string)")
            .WithTags("Domain / Entity Types")
            .Produces<IEnumerable<NodeDefinition>>()
            .ProducesProblem(404);

        // The {name} segment binds to the handler's name parameter. WithName values must be unique
        // across all endpoints in the app, and the V1 prefix plus the Domain or Library part keeps
        // these fourteen distinct.
        domainGroup.MapGet("/{name}", GetDomainEntityType)
            .WithName("V1GetDomainEntityType")
            .WithSummary("Get an entity type by local name (NodeKind as string)")
            .WithTags("Domain / Entity Types")
            .Produces<NodeDefinition>()
            .ProducesProblem(404);

        // The declared 201 matches the handler, which writes its JSON body with an explicit
        // Status201Created.
        domainGroup.MapPost("", AddDomainEntityType)
            .WithName("V1AddDomainEntityType")
            .WithSummary("Create an entity type with optional inline property attachments (atomic)")
            .WithTags("Domain / Entity Types")
            .Produces<NodeDefinition>(201)
            .ProducesProblem(400)
            .ProducesProblem(404)
            .ProducesProblem(409);

        // GET, PATCH and DELETE share the /{name} pattern and are told apart only by HTTP method.
        // Editing one of these patterns alone would move that verb onto a different path from the
        // other two.
        domainGroup.MapPatch("/{name}", UpdateDomainEntityType)
            .WithName("V1UpdateDomainEntityType")
            .WithSummary("Partial-merge update of an entity type (unsent fields preserved)")
            .WithTags("Domain / Entity Types")
            .Produces<NodeDefinition>()
            .ProducesProblem(400)
            .ProducesProblem(404);

        // The 204 here reflects that RemoveDomainEntityType returns NoContent on success, with no
        // body.
        domainGroup.MapDelete("/{name}", RemoveDomainEntityType)
            .WithName("V1RemoveDomainEntityType")
            .WithSummary("Delete an entity type")
            .WithTags("Domain / Entity Types")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409);

        // PUT and the DELETE below share this two-segment pattern. The {property} value reaches
        // the command unchanged as PropertyName, because only branch goes through the decoder.
        domainGroup.MapPut("/{name}/properties/{property}", AttachDomainEntityTypeProperty)
            .WithName("V1AttachDomainEntityTypeProperty")
            .WithSummary("Attach a property to an entity type (server-atomic, idempotent, cross-scope)")
            .WithTags("Domain / Entity Types")
            .Produces(204)
            .ProducesProblem(400)
            .ProducesProblem(404);

        domainGroup.MapDelete("/{name}/properties/{property}", DetachDomainEntityTypeProperty)
            .WithName("V1DetachDomainEntityTypeProperty")
            .WithSummary("Detach a property from an entity type (surgical; 404 when not declared)")
            .WithTags("Domain / Entity Types")
            .Produces(204)
            .ProducesProblem(400)
            .ProducesProblem(404);

        // Library scope (7 routes)
        var libraryGroup = app.MapGroup("/api/v1/branches/{branch}/libraries/{library}/entity-types")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        // The library group mirrors the domain group route for route; only the {library}
        // placeholder, the endpoint names and the tags differ. A route added to one scope has no
        // counterpart in the other unless it is added here as well.
        libraryGroup.MapGet("", GetLibraryEntityTypes)
            .WithName("V1GetLibraryEntityTypes")
            .WithSummary("List all entity types for a library on a branch (NodeKind as string)")
            .WithTags("Library / Entity Types")
            .Produces<IEnumerable<NodeDefinition>>()
            .ProducesProblem(404);

        libraryGroup.MapGet("/{name}", GetLibraryEntityType)
            .WithName("V1GetLibraryEntityType")
            .WithSummary("Get an entity type by local name (NodeKind as string)")
            .WithTags("Library / Entity Types")
            .Produces<NodeDefinition>()
            .ProducesProblem(404);

        libraryGroup.MapPost("", AddLibraryEntityType)
            .WithName("V1AddLibraryEntityType")
            .WithSummary("Create an entity type with optional inline property attachments (atomic)")
            .WithTags("Library / Entity Types")
            .Produces<NodeDefinition>(201)
            .ProducesProblem(400)
            .ProducesProblem(404)
            .ProducesProblem(409);

        libraryGroup.MapPatch("/{name}", UpdateLibraryEntityType)
            .WithName("V1UpdateLibraryEntityType")
            .WithSummary("Partial-merge update of an entity type (unsent fields preserved)")
            .WithTags("Library / Entity Types")
            .Produces<NodeDefinition>()
            .ProducesProblem(400)
            .ProducesProblem(404);

        libraryGroup.MapDelete("/{name}", RemoveLibraryEntityType)
            .WithName("V1RemoveLibraryEntityType")
            .WithSummary("Delete an entity type")
            .WithTags("Library / Entity Types")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409);

        libraryGroup.MapPut("/{name}/properties/{property}", AttachLibraryEntityTypeProperty)
            .WithName("V1AttachLibraryEntityTypeProperty")
            .WithSummary("Attach a property to an entity type (server-atomic, idempotent, cross-scope)")
            .WithTags("Library / Entity Types")
            .Produces(204)
            .ProducesProblem(400)
            .ProducesProblem(404);

        libraryGroup.MapDelete("/{name}/properties/{property}", DetachLibraryEntityTypeProperty)
            .WithName("V1DetachLibraryEntityTypeProperty")
            .WithSummary("Detach a property from an entity type (surgical; 404 when not declared)")
            .WithTags("Library / Entity Types")
            .Produces(204)
            .ProducesProblem(400)
            .ProducesProblem(404);
    }

    // --- Domain scope handlers ---

    private static async Task<IResult> GetDomainEntityTypes(
        string domain, string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        // Only branch is passed through DecodeRouteValue, which receives the context and the bound
        // value and returns the value used from here on. Domain is forwarded exactly as model
        // binding produced it.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Read handlers resolve no author; only the write handlers below call WriteAuthorResolver.
        var result = await sender.Send(new GetDomainNodesQuery(Domain: domain, Branch: branch), ct);
        // On success the handler's value is serialized with status 200. On failure, result.Error
        // alone decides the response through ToHttpResult, so a missing domain or branch gets its
        // status from the error and not from this method.
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetDomainEntityType(
        string domain, string branch, string name, HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // The name is the local entity type name taken from the route and is sent without
        // decoding.
        var result = await sender.Send(new GetDomainNodeQuery(Domain: domain, Branch: branch, Name: name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddDomainEntityType(
        string domain, string branch,
        [FromBody] AddEntityTypeRequest request,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // The author is resolved from the request context before the command is built, because
        // every write command carries an Author field.
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);

        // The single body is wrapped as the only element of Items, so the batch add command also
        // serves this one-item route.
        var result = await sender.Send(
            new AddDomainEntityTypesCommand(
                Domain: domain, Branch: branch, Author: author,
                Items: [request]),
            ct);

        // Results.Json with an explicit 201 returns the created definition as the body but sets no
        // Location header, unlike Results.Created. Entry 0 is read because exactly one item was
        // sent.
        return result.IsSuccess
            ? Results.Json(result.Value[0], statusCode: StatusCodes.Status201Created)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateDomainEntityType(
        string domain, string branch, string name,
        [FromBody] UpdateNodeApiRequest update,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);

        // The route name and the body are paired in one EntityTypeUpdateItem. The path therefore
        // chooses which entity type is updated, and the body carries only the fields to merge.
        var result = await sender.Send(
            new UpdateDomainEntityTypesCommand(
                Domain: domain, Branch: branch, Author: author,
                Items: [new EntityTypeUpdateItem(name, update)]),
            ct);

        // Returns 200 with entry 0 of the updated list, which is the result for the one item sent.
        return result.IsSuccess
            ? Results.Ok(result.Value[0])
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveDomainEntityType(
        string domain, string branch, string name,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);

        // Names holds just the route name, so the same batch remove command that takes many names
        // removes one here.
        var result = await sender.Send(
            new RemoveDomainEntityTypesCommand(
                Domain: domain, Branch: branch, Author: author,
                Names: [name]),
            ct);

        // Success gives 204 with no body; the removed definition is not echoed back.
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AttachDomainEntityTypeProperty(
        string domain, string branch, string name, string property,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);

        // The route name goes in as EntityType and property as PropertyName, both undecoded.
        // Repeating the PUT sends an identical command each time.
        var result = await sender.Send(
            new AttachDomainEntityTypePropertyCommand(
                Domain: domain, Branch: branch, Author: author,
                EntityType: name, PropertyName: property),
            ct);

        // Success yields 204 with no body, so a client that wants the updated definition has to
        // issue a GET afterwards.
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }

    private static async Task<IResult> DetachDomainEntityTypeProperty(
        string domain, string branch, string name, string property,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);

        // Takes the same arguments as the attach command; only the command type differs. How an
        // undeclared property is handled is therefore decided by the handler behind this command.
        var result = await sender.Send(
            new DetachDomainEntityTypePropertyCommand(
                Domain: domain, Branch: branch, Author: author,
                EntityType: name, PropertyName: property),
            ct);

        // A failed detach, such as one naming a property that is not declared, reaches the client
        // only through ToHttpResult on result.Error.
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }

    // --- Library scope handlers ---

    private static async Task<IResult> GetLibraryEntityTypes(
        string library, string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        // Follows the same flow as GetDomainEntityTypes with library in place of domain. The
        // library value is forwarded undecoded, just as domain is there.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetLibraryNodesQuery(Library: library, Branch: branch), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryEntityType(
        string library, string branch, string name, HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Sends the library node query with the undecoded route name.
        var result = await sender.Send(new GetLibraryNodeQuery(Library: library, Branch: branch, Name: name), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddLibraryEntityType(
        string library, string branch,
        [FromBody] AddEntityTypeRequest request,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // The author is resolved per request, as in the domain write handlers, before the library
        // command is built.
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);

        // Mirrors the domain add: Items again holds a single element.
        var result = await sender.Send(
            new AddLibraryEntityTypesCommand(
                Library: library, Branch: branch, Author: author,
                Items: [request]),
            ct);

        // Returns 201 with entry 0 of the reply and no Location header, the same as the domain
        // add.
        return result.IsSuccess
            ? Results.Json(result.Value[0], statusCode: StatusCodes.Status201Created)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateLibraryEntityType(
        string library, string branch, string name,
        [FromBody] UpdateNodeApiRequest update,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);

        // Pairs the route name with the PATCH body in one EntityTypeUpdateItem, the same item type
        // the domain update uses.
        var result = await sender.Send(
            new UpdateLibraryEntityTypesCommand(
                Library: library, Branch: branch, Author: author,
                Items: [new EntityTypeUpdateItem(name, update)]),
            ct);

        return result.IsSuccess
            ? Results.Ok(result.Value[0])
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveLibraryEntityType(
        string library, string branch, string name,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);

        // Sends a one-name batch remove scoped by library and branch.
        var result = await sender.Send(
            new RemoveLibraryEntityTypesCommand(
                Library: library, Branch: branch, Author: author,
                Names: [name]),
            ct);

        // Returns 204 with no body on success.
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AttachLibraryEntityTypeProperty(
        string library, string branch, string name, string property,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);

        // Attaches the property to the entity type in the library scope, with name and property
        // passed undecoded as EntityType and PropertyName.
        var result = await sender.Send(
            new AttachLibraryEntityTypePropertyCommand(
                Library: library, Branch: branch, Author: author,
                EntityType: name, PropertyName: property),
            ct);

        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }

    private static async Task<IResult> DetachLibraryEntityTypeProperty(
        string library, string branch, string name, string property,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);

        // Builds the library detach command from the same four route values as the attach above.
        var result = await sender.Send(
            new DetachLibraryEntityTypePropertyCommand(
                Library: library, Branch: branch, Author: author,
                EntityType: name, PropertyName: property),
            ct);

        // As in every handler, failure is mapped by ToHttpResult, so this method adds no status
        // logic of its own.
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }
}
