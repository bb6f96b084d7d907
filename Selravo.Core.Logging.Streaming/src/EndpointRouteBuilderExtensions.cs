/*
 * Maps a hidden GET endpoint that reads an optional count from the query string, sends a
 * GetSelravoLogsQuery through MediatR's ISender, and returns the handler's list with 200 OK.
 */
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Selravo.Core.Logging.Streaming;

public static class EndpointRouteBuilderExtensions
{
    public const string DefaultSelravoLogsRoute = "/app/logs";

    public static IEndpointConventionBuilder MapSelravoLogs(
        this IEndpointRouteBuilder endpoints,
        string route = DefaultSelravoLogsRoute)
        => endpoints.MapGet(route, GetSelravoLogs).ExcludeFromDescription();

    private static async Task<IResult> GetSelravoLogs(
        [FromQuery] int? count,
        ISender sender,
        CancellationToken ct)
    {
        // A missing count becomes 100 here; range checks happen in the handler, so a value like -5
        // is still sent on.
        var limit = count ?? 100;
        var result = await sender.Send(new GetSelravoLogsQuery(limit), ct);
        return Results.Ok(result);
    }
}
