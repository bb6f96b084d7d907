using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.V1;

namespace Selravo.Atlas.Presentation.API.Endpoints;

/// <summary>
///     Library endpoints under <c>/api/v1/libraries</c>: list (optionally on a branch), create, read
///     and delete. No filesystem path goes on the wire.
/// </summary>
public static class V1LibraryEndpoints
{
    public static void MapV1LibraryEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var libraries = app.MapGroup("/api/v1/libraries")
            .WithGroupName("v1")
            .WithTags("Libraries")
            .RequireAtlasApiAuth(configuration);

        libraries.MapGet("", GetAllLibraries)
            .WithName("V1GetAllLibraries")
            .WithSummary("List all libraries (optional ?branch scopes the listing to a git branch)")
            .Produces<IEnumerable<V1LibrarySummary>>();

        libraries.MapPost("", CreateLibrary)
            .WithName("V1CreateLibrary")
            .WithSummary("Create a new library")
            .Produces<V1LibrarySummary>(201)
            .ProducesProblem(400)
            .ProducesProblem(409);

        libraries.MapGet("/{library}", GetLibrary)
            .WithName("V1GetLibrary")
            .WithSummary("Get a single library by name")
            .Produces<V1LibrarySummary>()
            .ProducesProblem(404);

        libraries.MapDelete("/{library}", DeleteLibrary)
            .WithName("V1DeleteLibrary")
            .WithSummary("Delete a library (409 is RFC-9457 delete-blocked Problem while something imports it)")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409);
    }

    private static async Task<IResult> GetAllLibraries(ISender sender, CancellationToken ct, [FromQuery] string? branch = null)
    {
        var result = await sender.Send(new GetAllLibrariesQuery(branch), ct);
        return result.IsFailure
            ? result.Error.ToHttpResult()
            : Results.Ok(result.Value.Select(l => new V1LibrarySummary(l.Name, l.Description, l.IsReadOnly)).ToList());
    }

    private static async Task<IResult> CreateLibrary([FromBody] V1CreateLibraryRequest request, HttpContext context,
        ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(
            request.ToCommand() with { CreatedBy = WriteAuthorResolver.ResolveWriteAuthor(context) }, ct);
        return result.IsFailure
            ? result.Error.ToHttpResult()
            : Results.Created($"/api/v1/libraries/{result.Value.Name}",
                new V1LibrarySummary(result.Value.Name, request.Description, false));
    }

    private static async Task<IResult> GetLibrary(string library, ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetLibraryInfoQuery(library), ct);
        return result.IsFailure
            ? result.Error.ToHttpResult()
            : Results.Ok(new V1LibrarySummary(result.Value.Name, result.Value.Description, result.Value.IsReadOnly));
    }

    private static async Task<IResult> DeleteLibrary(string library, HttpContext context, ISender sender,
        CancellationToken ct, [FromQuery] string? branch = null)
    {
        var result = await sender.Send(
            new DeleteLibraryCommand(library, branch!, WriteAuthorResolver.ResolveWriteAuthor(context)), ct);
        if (result.IsFailure) return result.Error.ToHttpResult();
        // Success with Deleted false means the delete was refused because dependents remain.
        if (result.Value.Deleted) return Results.NoContent();

        // Refused while libraries or domains still import it; the problem lists them.
        var error = LibraryErrors.LibraryHasDependents(
            library,
            result.Value.Dependents.Count(d => d.Kind == "library"),
            result.Value.Dependents.Count(d => d.Kind == "domain"));
        return V1Problems.DeleteBlocked(
            new DeleteBlockedTarget(library, "library"),
            result.Value.Dependents.Select(d => new DeleteBlockedDependent(d.Id, d.Name, d.Kind, d.ReferenceType)).ToList(),
            error.Message);
    }
}

/// <summary>A library on the wire: name, description and whether it is a read-only system library.</summary>
public sealed record V1LibrarySummary(string Name, string? Description, bool IsReadOnly);
