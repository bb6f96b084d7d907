using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Selravo.Core.Agent.UiMap;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// The agent host serves its own UI map live (OBRINIA-BUG-3863): Dot (brain) has no
/// per-host map file, so it queries the UI that is actually running instead of reading
/// a checked-in copy that cannot see the other tenants.
/// </summary>
internal static class UiMapEndpoints
{
    internal static IEndpointRouteBuilder MapUiMapEndpoints(this IEndpointRouteBuilder app)
    {
        // Routes under /app/ui-map are grouped into the "ui" document group rather than the
        // default one.
        var group = app.MapGroup("/app/ui-map").WithTags("UiMap").WithGroupName("ui");

        group.MapGet("/", GetUiMap)
            .WithName("UiMapGet")
            .WithSummary("Return this host's registered UI map (elements and concepts)")
            .Produces<System.Text.Json.JsonElement>(200);

        return app;
    }

    private static IResult GetUiMap([Microsoft.AspNetCore.Mvc.FromServices] IUiMapRegistry registry)
    {
        // An empty query is used to list every registered element; the same holds for concepts
        // below.
        var elements = registry.SearchElements(string.Empty).ToList();
        var concepts = registry.SearchConcepts(string.Empty).ToList();

        // Counts are taken from the materialized lists, so they always match the arrays returned
        // in the same response.
        return Results.Ok(new
        {
            elementCount = elements.Count,
            conceptCount = concepts.Count,
            elements = elements.Select(e => new
            {
                e.Id, e.Product, e.Route, e.Component, e.Role, e.Name,
                e.Does, e.Values, e.Requires, e.RequiredRole, e.VerifiedIn, e.Repeated
            }),
            concepts = concepts.Select(c => new { c.Id, c.Product, c.Title, c.Body })
        });
    }
}
