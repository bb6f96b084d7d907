/*
 * Registers the enumeration-type HTTP routes for domains and libraries, and turns each request
 * into a MediatR query or command. Every handler re-reads the branch route value through
 * RouteSegmentDecoder. Write handlers also resolve an author, wrap their single item into a
 * one-element batch for the application command, and return the first element of the batch result.
 * Failures go through ToHttpResult, except deletes, which go through ToDeleteResult so a blocked
 * delete keeps its dependent list. The handlers share no state, and the routes exist only after
 * MapV1EnumTypeEndpoints has been called on the route builder.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using MediatR;
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Application.V2.Domains.EnumTypes;
using Selravo.Atlas.Application.V2.Libraries.EnumTypes;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

/// <summary>
/// V1 enumeration-type routes. Two route groups mirror the data model: a
/// domain carries its own enum types, and a library exposes shared ones.
///
/// Create is atomic (marked class + ordered members in one commit), and
/// Update edits the type and its members. Delete is refused, not cascaded,
/// when a property still binds the enum type.
///
/// Each verb sends its <c>Application.V2</c> request through MediatR and maps
/// the <c>Result&lt;T&gt;</c> to HTTP. Success returns the bare
/// <c>EnumerationType</c>. An unknown branch/domain surfaces as 404.
/// </summary>
public static class V1OntologyEnumTypeEndpoints
{
    /// <summary>
    /// Extension method on the route builder. The same configuration is handed to
    /// RequireAtlasApiAuth for both groups, so domain and library routes get identical auth and the
    /// same "v1" group name.
    /// </summary>
    public static void MapV1EnumTypeEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The {branch} and {domain} template segments bind by name to the handler parameters of
        // the same name. Renaming a segment without renaming the parameter would break that
        // binding.
        var domainEnumTypes = app
            .MapGroup("/api/v1/branches/{branch}/domains/{domain}/enum-types")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);
        // The empty pattern maps to the group root itself, for example GET
        // /api/v1/branches/main/domains/sales/enum-types. The Produces and ProducesProblem calls
        // only add endpoint metadata; they do not change what the handler returns.
        domainEnumTypes.MapGet("", GetDomainEnumTypes)
            .WithName("V1GetDomainEnumTypes")
            .WithSummary("List all enumeration types for a domain on a branch")
            .WithTags("Domain / Enum Types")
            .Produces<IEnumerable<EnumerationType>>()
            .ProducesProblem(404);
        // The {name} segment is the enum type's local name within the domain, not a full
        // identifier.
        domainEnumTypes.MapGet("/{name}", GetDomainEnumType)
            .WithName("V1GetDomainEnumType")
            .WithSummary("Get an enumeration type by local name (members in authored order)")
            .WithTags("Domain / Enum Types")
            .Produces<EnumerationType>()
            .ProducesProblem(404);
        // The declared 201 matches the TypedResults.Json call with statusCode 201 in
        // AddDomainEnumType; no Location header is set there.
        domainEnumTypes.MapPost("", AddDomainEnumType)
            .WithName("V1AddDomainEnumType")
            .WithSummary("Create an enumeration type (atomic — marked class + ordered members in one commit)")
            .WithTags("Domain / Enum Types")
            .Produces<EnumerationType>(201)
            .ProducesProblem(400)
            .ProducesProblem(404)
            .ProducesProblem(409);
        // Update declares no 409, but the handler passes any failure to ToHttpResult, so the real
        // status depends on how that error maps.
        domainEnumTypes.MapPut("/{name}", UpdateDomainEnumType)
            .WithName("V1UpdateDomainEnumType")
            .WithSummary("Edit an enumeration type (relabel + retype + add/remove/reorder members, atomic re-emit)")
            .WithTags("Domain / Enum Types")
            .Produces<EnumerationType>()
            .ProducesProblem(400)
            .ProducesProblem(404);
        // Blocked (the enum type is still bound by a property) → 409.
        domainEnumTypes.MapDelete("/{name}", RemoveDomainEnumType)
            .WithName("V1RemoveDomainEnumType")
            .WithSummary("Delete an enumeration type (409 with dependents when a property binds it)")
            .WithTags("Domain / Enum Types")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409);

        // ---- Library enumeration types ----
        var libraryEnumTypes = app
            .MapGroup("/api/v1/branches/{branch}/libraries/{library}/enum-types")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);
        // Mirrors the domain group, but binds {library} in place of {domain}. The library handlers
        // differ only in which query or command they send.
        libraryEnumTypes.MapGet("", GetLibraryEnumTypes)
            .WithName("V1GetLibraryEnumTypes")
            .WithSummary("List all enumeration types for a library on a branch")
            .WithTags("Library / Enum Types")
            .Produces<IEnumerable<EnumerationType>>()
            .ProducesProblem(404);
        libraryEnumTypes.MapGet("/{name}", GetLibraryEnumType)
            .WithName("V1GetLibraryEnumType")
            .WithSummary("Get an enumeration type by local name (members in authored order)")
            .WithTags("Library / Enum Types")
            .Produces<EnumerationType>()
            .ProducesProblem(404);
        libraryEnumTypes.MapPost("", AddLibraryEnumType)
            .WithName("V1AddLibraryEnumType")
            .WithSummary("Create a shared enumeration type (atomic — marked class + ordered members in one commit)")
            .WithTags("Library / Enum Types")
            .Produces<EnumerationType>(201)
            .ProducesProblem(400)
            .ProducesProblem(404)
            .ProducesProblem(409);
        libraryEnumTypes.MapPut("/{name}", UpdateLibraryEnumType)
            .WithName("V1UpdateLibraryEnumType")
            .WithSummary("Edit a shared enumeration type (relabel + retype + add/remove/reorder members)")
            .WithTags("Library / Enum Types")
            .Produces<EnumerationType>()
            .ProducesProblem(400)
            .ProducesProblem(404);
        // Shares ToDeleteResult with the domain delete, so both groups return the same
        // blocked-delete body.
        libraryEnumTypes.MapDelete("/{name}", RemoveLibraryEnumType)
            .WithName("V1RemoveLibraryEnumType")
            .WithSummary("Delete a shared enumeration type (409 with dependents when a property binds it)")
            .WithTags("Library / Enum Types")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409);
    }

    // ---- Domain enumeration-type handlers ----

    private static async Task<IResult> GetDomainEnumTypes(
        string domain, string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        // Only branch is replaced with the value RouteSegmentDecoder reads from the HttpContext.
        // Domain is passed on exactly as model binding produced it.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Returns a Result, so a failure is mapped to HTTP rather than thrown; an unknown branch
        // or domain becomes 404 through ToHttpResult.
        var result = await sender.Send(new GetDomainEnumTypesQuery(domain, branch), ct);
        return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetDomainEnumType(
        string domain, string branch, string name, HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetDomainEnumTypeQuery(domain, branch, name), ct);
        return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddDomainEnumType(
        string domain,
        string branch,
        [FromBody] AddEnumTypeRequest request,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // The author comes from the HttpContext and is resolved only on write paths. The read
        // handlers never call the resolver.
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The command takes a batch, so the single body is wrapped in a one-element collection
        // expression.
        var result = await sender.Send(
            new AddDomainEnumTypesCommand(domain, branch, author, [request]), ct);
        // Index 0 is the only created type, because exactly one item was sent. The response uses
        // status 201 and carries the bare EnumerationType.
        return result.IsSuccess
            ? TypedResults.Json(result.Value[0], statusCode: 201)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateDomainEnumType(
        string domain,
        string branch,
        string name,
        [FromBody] UpdateEnumTypeApiRequest update,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        // Same branch decoding as the reads. The name from the route is left as bound.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The route name picks the target type and the body carries the edits; EnumTypeUpdateItem
        // pairs them as the single batch entry.
        var result = await sender.Send(
            new UpdateDomainEnumTypesCommand(domain, branch, author, [new EnumTypeUpdateItem(name, update)]), ct);
        // A successful update answers 200 with the re-emitted type at index 0, not 201.
        return result.IsSuccess
            ? TypedResults.Ok(result.Value[0])
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveDomainEnumType(
        string domain,
        string branch,
        string name,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The name is sent as a one-element list. On success the command returns the removed
        // names, which ToDeleteResult ignores.
        var result = await sender.Send(
            new RemoveDomainEnumTypesCommand(domain, branch, author, [name]), ct);
        // The route name is passed on so the blocked message and target can cite it.
        return ToDeleteResult(result, name);
    }

    // ---- Library enumeration-type handlers ----

    private static async Task<IResult> GetLibraryEnumTypes(
        string library, string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        // Library reads decode only branch, like the domain reads; library is used as bound.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetLibraryEnumTypesQuery(library, branch), ct);
        return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryEnumType(
        string library, string branch, string name, HttpContext context, ISender sender, CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetLibraryEnumTypeQuery(library, branch, name), ct);
        return result.IsSuccess ? TypedResults.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddLibraryEnumType(
        string library,
        string branch,
        [FromBody] AddEnumTypeRequest request,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Same one-element batch wrapping as the domain create, but against the library command.
        var result = await sender.Send(
            new AddLibraryEnumTypesCommand(library, branch, author, [request]), ct);
        return result.IsSuccess
            ? TypedResults.Json(result.Value[0], statusCode: 201)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> UpdateLibraryEnumType(
        string library,
        string branch,
        string name,
        [FromBody] UpdateEnumTypeApiRequest update,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // Pairs the route name with the body exactly as the domain update does.
        var result = await sender.Send(
            new UpdateLibraryEnumTypesCommand(library, branch, author, [new EnumTypeUpdateItem(name, update)]), ct);
        return result.IsSuccess
            ? TypedResults.Ok(result.Value[0])
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveLibraryEnumType(
        string library,
        string branch,
        string name,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var author = WriteAuthorResolver.ResolveWriteAuthor(context);
        // The library delete feeds the same result shape into ToDeleteResult as the domain delete.
        var result = await sender.Send(
            new RemoveLibraryEnumTypesCommand(library, branch, author, [name]), ct);
        return ToDeleteResult(result, name);
    }

    /// <summary>
    /// Map the v2 enum-type delete result to the v1 shape: success is a bare
    /// 204 (no resource to return); blocked is a 409 problem with the typed
    /// enum-delete-blocked body.
    /// </summary>
    private static IResult ToDeleteResult(Result<IReadOnlyList<string>> result, string name)
    {
        if (result.IsSuccess)
        {
            return TypedResults.NoContent();
        }

        // Batch commands may report a failure wrapped in BatchItemError, so its Inner is taken
        // before the blocked check. For example, a BatchItemError whose Inner is
        // EnumTypeDeleteBlockedError goes to the 409 path, while a bare not-found error skips the
        // unwrap.
        var error = result.Error is BatchItemError batchItem ? batchItem.Inner : result.Error;
        if (error is not EnumTypeDeleteBlockedError blocked)
        {
            // Any other error, including an unwrapped inner error that is not a blocked delete,
            // uses the generic HTTP mapping.
            return error.ToHttpResult();
        }

        // Each dependent's Id, Name, Kind and ReferenceType is copied into the v1 DTO. ToList
        // materialises the list once, so Count and the list passed below agree.
        var dependents = blocked.Dependents
            .Select(d => new DeleteBlockedDependent(d.Id, d.Name, d.Kind, d.ReferenceType))
            .ToList();
        // The target kind is always the fixed string "enumType", whichever group the request came
        // through.
        var target = new DeleteBlockedTarget(name, "enumType");
        // The noun follows the count: one dependent gives "referenced by 1 dependent.", three give
        // "3 dependents.", and an empty list gives "0 dependents.".
        return V1Problems.DeleteBlocked(
            target,
            dependents,
            $"Cannot delete '{name}' — it is referenced by {dependents.Count} {(dependents.Count == 1 ? "dependent" : "dependents")}.");
    }
}
