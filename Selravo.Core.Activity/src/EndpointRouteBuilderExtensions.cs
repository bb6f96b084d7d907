/*
 * Exposes recent activity through an HTTP GET endpoint that sends a GetActivityQuery through
 * MediatR and returns the events as an OK result.
 */
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc;

namespace Selravo.Core.Activity;

public static class EndpointRouteBuilderExtensions
{
    public const string DefaultSelravoActivityRoute = "/app/activity";

    public static IEndpointConventionBuilder MapSelravoActivity(this IEndpointRouteBuilder endpoints, string route = DefaultSelravoActivityRoute)
    {
        return endpoints.MapGet(route, GetActivity)
            .Produces<ActivityEvent[]>();
    }

    private static async Task<IResult> GetActivity([FromQuery] int? count, ISender sender, CancellationToken ct)
    {
        // A missing count becomes 100; the in-memory reader also turns zero or negative counts
        // into 100 and caps larger ones at 200.
        var events = await sender.Send(new GetActivityQuery(count ?? 100), ct);
        return Results.Ok(events);
    }
}
