/*
 * Exposes the v1 HTTP routes for listing, reading, creating, editing and deleting data types under
 * either a domain or a library on a branch. MapV1DataTypeEndpoints registers two route groups that
 * both require Atlas API auth and carry OpenAPI names, summaries, tags and status codes, and each
 * route points at one private handler. Every handler decodes the branch segment, write handlers
 * also resolve an author, and the work is done by a single MediatR request whose Result is turned
 * into an HTTP reply. Single-item writes are wrapped as one-element batch commands, and both
 * delete handlers share ToDeleteResult to turn a blocked delete into a 409 body listing the
 * dependents.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using MediatR;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.DataTypes;
using Selravo.Atlas.Application.V2.Libraries.DataTypes;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

/// <summary>
/// V1 data-type (compound property type) routes, laid out like the enum-type routes: a domain
/// carries its own data types, and a library exposes shared ones. Each verb sends its
/// <c>Application.V2</c> request through MediatR and maps the <c>Result&lt;T&gt;</c> to HTTP; a delete
/// that a dependent still blocks is refused with 409.
/// </summary>
public static class V1OntologyDataTypeEndpoints
{
    /// <summary>
    /// The two groups mirror each other verb for verb and differ only in the {domain} or {library}
    /// segment, the tags and the requests their handlers send, so a change to one route usually has
    /// a twin in the other group.
    /// </summary>
    public static void MapV1DataTypeEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The {branch} and {domain} placeholders bind by name to the handler parameters of the
        // same name, and WithGroupName places these routes in the v1 API description.
        var domainDataTypes = app
            .MapGroup("/api/v1/branches/{branch}/domains/{domain}/data-types")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);
        // Endpoint names set with WithName must be unique across the whole app, since ASP.NET Core
        // uses them for link generation.
        domainDataTypes.MapGet("", GetDomainDataTypes)
            .WithName("V1GetDomainDataTypes")
            .WithSummary("List all data types for a domain on a branch")
            .WithTags("Domain / Data Types")
            .Produces<IEnumerable<CompoundPropertyType>>()
            .ProducesProblem(404);
        // {name} binds to the handler's name parameter and is passed on as bound, unlike {branch},
        // which is decoded again inside the handler.
        domainDataTypes.MapGet("/{name}", GetDomainDataType)
            .WithName("V1GetDomainDataType")
            .WithSummary("Get a data type by local name")
            .WithTags("Domain / Data Types")
            .Produces<CompoundPropertyType>()
            .ProducesProblem(404);
        // The declared 201 matches the handler, which answers with TypedResults.Json and an
        // explicit status code rather than a Created result, so no Location header is set.
        domainDataTypes.MapPost("", AddDomainDataType)
            .WithName("V1AddDomainDataType")
            .WithSummary("Create a data type")
            .WithTags("Domain / Data Types")
            .Produces<CompoundPropertyType>(201)
            .ProducesProblem(400)
            .ProducesProblem(404)
            .ProducesProblem(409);
        // Update answers 200 with the edited type, taken from the first element of the command's
        // result list.
        domainDataTypes.MapPut("/{name}", UpdateDomainDataType)
            .WithName("V1UpdateDomainDataType")
            .WithSummary("Edit a data type")
            .WithTags("Domain / Data Types")
            .Produces<CompoundPropertyType>()
            .ProducesProblem(400)
            .ProducesProblem(404);
        // Blocked (the data type is still bound by a property) → 409.
        domainDataTypes.MapDelete("/{name}", RemoveDomainDataType)
            .WithName("V1RemoveDomainDataType")
            .WithSummary("Delete a data type (409 with dependents when something still references it)")
            .WithTags("Domain / Data Types")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409);

        // ---- Library data types ----
        var libraryDataTypes = app
            .MapGroup("/api/v1/branches/{branch}/libraries/{library}/data-types")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);
        // Library routes have the same shape as the domain routes but send the Library queries and
        // commands, so shared data types are addressed under their library.
        libraryDataTypes.MapGet("", GetLibraryDataTypes)
            .WithName("V1GetLibraryDataTypes")
            .WithSummary("List all data types for a library on a branch")
            .WithTags("Library / Data Types")
            .Produces<IEnumerable<CompoundPropertyType>>()
            .ProducesProblem(404);
        libraryDataTypes.MapGet("/{name}", GetLibraryDataType)
            .WithName("V1GetLibraryDataType")
            .WithSummary("Get a data type by local name")
            .WithTags("Library / Data Types")
            .Produces<CompoundPropertyType>()
            .ProducesProblem(404);
        libraryDataTypes.MapPost("", AddLibraryDataType)
            .WithName("V1AddLibraryDataType")
            .WithSummary("Create a shared data type")
            .WithTags("Library / Data Types")
            .Produces<CompoundPropertyType>(201)
            .ProducesProblem(400)
            .ProducesProblem(404)
            .ProducesProblem(409);
        libraryDataTypes.MapPut("/{name}", UpdateLibraryDataType)
            .WithName("V1UpdateLibraryDataType")
            .WithSummary("Edit a shared data type")
            .WithTags("Library / Data Types")
            .Produces<CompoundPropertyType>()
            .ProducesProblem(400)
            .ProducesProblem(404);
        // Both DELETE routes share ToDeleteResult, so the 409 body has the same shape for domain
        // and library data types.
        libraryDataTypes.MapDelete("/{name}", RemoveLibraryDataType)
            .WithName("V1RemoveLibraryDataType")
            .WithSummary("Delete a shared data type (409 with dependents when something still references it)")
            .WithTags("Library / Data Types")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409);
    }

    // ---- Domain data-type handlers ----

    private static async Task<IResult> GetDomainDataTypes(
        string domain, string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        // Only the branch is re-read through RouteSegmentDecoder from the request's route values;
        // domain is passed to the query exactly as model binding supplied it.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetDomainDataTypesQuery(domain, branch), ct);
        // A successful Result becomes a 200 with the value as JSON; a failed one is turned into a
        // reply by the error's own ToHttpResult mapping.
        return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetDomainDataType(
        string domain, string branch, string name, HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Same flow as the list handler, with the local name from the route added to the query.
        var result = await sender.Send(new GetDomainDataTypeQuery(domain, branch, name), ct);
        return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddDomainDataType(
        string domain,
        string branch,
        [FromBody] AddDataTypeRequest request,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Write handlers resolve the author from the HTTP context before sending, so every write
        // command carries an author value; the read handlers never resolve one.
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The single request body is wrapped in a one-element collection expression because the
        // command takes a batch of items.
        var result = await sender.Send(
            new AddDomainDataTypesCommand(domain, branch, author, [request]), ct);
        // With one item sent, the first element of the result list is the created type, returned
        // with status 201.
        return result.IsSuccess
            ? TypedResults.Json(result.Value[0], statusCode: 201)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateDomainDataType(
        string domain,
        string branch,
        string name,
        [FromBody] UpdateDataTypeApiRequest update,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The route's name is paired with the body in a DataTypeUpdateItem, so the type being
        // edited is identified by the URL.
        var result = await sender.Send(
            new UpdateDomainDataTypesCommand(domain, branch, author, [new DataTypeUpdateItem(name, update)]), ct);
        return result.IsSuccess
            ? TypedResults.Ok(result.Value[0])
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveDomainDataType(
        string domain,
        string branch,
        string name,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Delete also goes through a batch command holding the one route name, and its
        // list-of-strings result is handed with that name to ToDeleteResult.
        var result = await sender.Send(
            new RemoveDomainDataTypesCommand(domain, branch, author, [name]), ct);
        return ToDeleteResult(result, name);
    }

    // ---- Library data-type handlers ----

    private static async Task<IResult> GetLibraryDataTypes(
        string library, string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Mirrors GetDomainDataTypes, with the library name in place of the domain.
        var result = await sender.Send(new GetLibraryDataTypesQuery(library, branch), ct);
        return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryDataType(
        string library, string branch, string name, HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetLibraryDataTypeQuery(library, branch, name), ct);
        return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddLibraryDataType(
        string library,
        string branch,
        [FromBody] AddDataTypeRequest request,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Same one-element batch wrapping as the domain create, sent as the library command.
        var result = await sender.Send(
            new AddLibraryDataTypesCommand(library, branch, author, [request]), ct);
        return result.IsSuccess
            ? TypedResults.Json(result.Value[0], statusCode: 201)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateLibraryDataType(
        string library,
        string branch,
        string name,
        [FromBody] UpdateDataTypeApiRequest update,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The route name and body are paired exactly as in the domain update.
        var result = await sender.Send(
            new UpdateLibraryDataTypesCommand(library, branch, author, [new DataTypeUpdateItem(name, update)]), ct);
        return result.IsSuccess
            ? TypedResults.Ok(result.Value[0])
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveLibraryDataType(
        string library,
        string branch,
        string name,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The library delete reaches the same ToDeleteResult mapping as the domain delete.
        var result = await sender.Send(
            new RemoveLibraryDataTypesCommand(library, branch, author, [name]), ct);
        return ToDeleteResult(result, name);
    }

    /// <summary>
    /// Map the v2 data-type delete result to the v1 shape: success is a bare
    /// 204 (no resource to return); blocked is a 409 problem with the typed
    /// data-type-delete-blocked body.
    /// </summary>
    private static IResult ToDeleteResult(Result<IReadOnlyList<string>> result, string name)
    {
        // Any success is a bare 204; the list of strings the command returned is not sent back.
        if (result.IsSuccess)
        {
            return TypedResults.NoContent();
        }

        // Batch commands can report a failure wrapped in BatchItemError, so Inner is unwrapped
        // first to let the blocked check below see the actual error; any other error type is used
        // as is.
        var error = result.Error is BatchItemError batchItem ? batchItem.Inner : result.Error;
        // Only the data-type blocked error gets the dependents body; every other failure
        // (unknown branch, domain, library or name) keeps the shared error-to-HTTP mapping.
        if (error is not DataTypeDeleteBlockedError blocked)
        {
            return error.ToHttpResult();
        }

        // Each dependent is copied into the v1 DeleteBlockedDependent shape field by field (id,
        // name, kind, reference type), in the order the blocked error lists them.
        var dependents = blocked.Dependents
            .Select(d => new DeleteBlockedDependent(d.Id, d.Name, d.Kind, d.ReferenceType))
            .ToList();
        // The target is echoed by the route's local name and the fixed kind "dataType", not by any
        // identifier resolved on the server.
        var target = new DeleteBlockedTarget(name, "dataType");
        // The detail text follows the count, e.g. one dependent gives "referenced by 1 dependent."
        // and three give "referenced by 3 dependents."; a count of zero reads "0 dependents".
        return V1Problems.DeleteBlocked(
            target,
            dependents,
            $"Cannot delete '{name}' — it is referenced by {dependents.Count} {(dependents.Count == 1 ? "dependent" : "dependents")}.");
    }
}
