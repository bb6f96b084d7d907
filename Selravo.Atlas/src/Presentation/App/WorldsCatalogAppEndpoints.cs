/*
 * Serves one /app read route, GET /worlds, which lists compiled worlds through a MediatR query and
 * turns the Result into 200 or into the error's HTTP response. The UiAccess policy is attached
 * only when configuration turns auth on.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Application.Worlds;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.App;

public static class WorldsCatalogAppEndpoints
{
    /// <summary>
    /// Maps the World(Catalog) endpoints onto the given route group.
    /// </summary>
    public static RouteGroupBuilder MapWorldsCatalogEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var worlds = group.MapGet("/worlds", ListCompiledWorlds)
            .ExcludeFromDescription();
        if (authEnabled) worlds.RequireAuthorization("UiAccess");

        return group;
    }

    /// <summary>
    /// ct comes before branch and domain because C# requires optional parameters to come last. Both
    /// filters bind from the query string, are null when absent, and are passed to the query
    /// unchanged.
    /// </summary>
    static async Task<IResult> ListCompiledWorlds(
        ISender sender,
        CancellationToken ct,
        [FromQuery] string? branch = null,
        [FromQuery] string? domain = null)
    {
        var result = await sender.Send(new ListCompiledWorldsQuery(branch, domain), ct);
        return result.IsSuccess
            ? Microsoft.AspNetCore.Http.Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Mounts the World(Catalog) endpoints under the /app group.
    /// </summary>
    public static IEndpointRouteBuilder MapAppWorldsCatalogEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        var authEnabled = configuration.IsAuthEnabled();
        MapWorldsCatalogEndpoints(app.MapGroup("/app"), authEnabled);
        return app;
    }
}
