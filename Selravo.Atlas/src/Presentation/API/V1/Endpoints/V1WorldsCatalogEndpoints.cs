/*
 * Maps a GET endpoint under /api/v1/worlds that lists compiled worlds, placed in the v1 OpenAPI
 * group and behind the Atlas API auth. The handler sends the optional branch and domain query
 * values as a ListCompiledWorldsQuery through MediatR. A successful result becomes a 200 carrying
 * its value, and a failed one becomes the HTTP result built from its error.
 */
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Application.Worlds;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

public static class V1WorldsCatalogEndpoints
{
    public static void MapV1WorldsCatalogEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // Auth is attached to the group, so every route mapped on it inherits the requirement.
        var group = app.MapGroup("/api/v1/worlds")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        // The empty pattern binds this route to the group prefix itself, /api/v1/worlds.
        group.MapGet("", ListCompiledWorlds)
            .WithName("V1ListCompiledWorlds")
            .Produces<CompiledWorldsResponse>(StatusCodes.Status200OK)
            .WithSummary("List all compiled worlds currently in the world cache")
            .WithDescription(
                "Returns every (branch, domain) world that has been compiled and is immediately queryable. " +
                "Only compiled worlds appear — callers using this list will never encounter Query.NotCompiled. " +
                "Filter by ?branch= and/or ?domain= for exact-match restriction.")
            .WithTags("Worlds");
    }

    private static async Task<IResult> ListCompiledWorlds(
        ISender sender,
        CancellationToken ct,
        [FromQuery] string? branch = null,
        [FromQuery] string? domain = null)
    {
        var result = await sender.Send(new ListCompiledWorldsQuery(branch, domain), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }
}
