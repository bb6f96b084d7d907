/*
 * Maps the branch-scoped import routes onto a MediatR sender. Each handler builds a query or
 * command from the route values, the body and the caller, sends it, and returns 200, 201 or 204 on
 * success, or the error's HTTP result on failure. Only the branch route value goes through
 * RouteSegmentDecoder; library and import are passed exactly as bound. The write handlers also
 * stamp their command with the author resolved from the HttpContext. The file also holds the v1
 * create-library request record and its conversion to a command.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Application.Libraries.Imports;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.Endpoints;

/// <summary>
///     Branch-scoped library-import endpoints under
///     <c>/api/v1/branches/{branch}/libraries/{library}/imports</c>, to list, add and remove per-library imports.
/// </summary>
public static class V1LibraryImportsEndpoints
{
    public static void MapV1LibraryImportsEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // Every route below inherits the v1 document group, the tag and the Atlas API auth
        // requirement set here, so none of them repeats these settings.
        var group = app.MapGroup("/api/v1/branches/{branch}/libraries/{library}/imports")
            .WithGroupName("v1")
            .WithTags("Library / Imports")
            .RequireAtlasApiAuth(configuration);

        group.MapGet("", GetLibraryImports)
            .WithName("V1GetLibraryImports")
            .WithSummary("List the sibling libraries a library imports (branch-scoped)")
            .Produces<IReadOnlyList<string>>()
            .ProducesProblem(404);

        group.MapPost("", AddLibraryImport)
            .WithName("V1AddLibraryImport")
            .WithSummary("Import a sibling library into a library's @context")
            .Produces<LibraryImportResult>(StatusCodes.Status201Created)
            .ProducesProblem(400).ProducesProblem(404).ProducesProblem(409);

        group.MapDelete("/{import}", RemoveLibraryImport)
            .WithName("V1RemoveLibraryImport")
            .WithSummary("Remove a library import (409 while the library still references it)")
            .Produces(StatusCodes.Status204NoContent)
            .ProducesProblem(404);
    }

    private static async Task<IResult> GetLibraryImports(string branch, string library, HttpContext context,
        ISender sender, CancellationToken ct)
    {
        // Hands the bound branch and the HttpContext to the decoder and sends whatever it returns,
        // then writes the handler's list as 200.
        var result = await sender.Send(
            new GetLibraryImportsQuery(library, RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch)), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddLibraryImport(string branch, string library,
        [FromBody] AddV1ImportRequest body, HttpContext context, ISender sender, CancellationToken ct)
    {
        // The importing library comes from the route and the imported one from the body's Library
        // field. Success is written as JSON with status 201 and no Location header.
        var result = await sender.Send(
            new AddLibraryImportCommand(library, body.Library,
                RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch),
                WriteAuthorResolver.ResolveWriteAuthor(context)), ct);
        return result.IsSuccess ? Results.Json(result.Value, statusCode: StatusCodes.Status201Created)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveLibraryImport(string branch, string library, string import,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        // Same shape as the add path, except that the import name comes from the last route
        // segment instead of a body, and success yields 204 with no payload.
        var result = await sender.Send(
            new RemoveLibraryImportCommand(library, import,
                RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch),
                WriteAuthorResolver.ResolveWriteAuthor(context)), ct);
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }
}

public record V1CreateLibraryRequest(
    string Name,
    string[]? Dependencies = null,
    string? Description = null,
    string? Branch = null)
{
    /// <summary>
    /// Maps the request onto CreateLibraryCommand by position, filling the third and sixth
    /// arguments with null. Name, Dependencies, Description and Branch are forwarded exactly as the
    /// caller sent them, nulls included.
    /// </summary>
    public CreateLibraryCommand ToCommand()
    {
        return new CreateLibraryCommand(Name, Dependencies, null, Description, Branch, null);
    }
}
