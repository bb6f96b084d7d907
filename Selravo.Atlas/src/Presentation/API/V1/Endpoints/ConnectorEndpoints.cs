/*
 * Serves a read-only list of connectors at /api/v1/connectors by sending a status query through
 * MediatR and reshaping each result into the V1 record below. A failed query becomes an HTTP error
 * result, and a successful one becomes 200 with an array.
 */
using MediatR;
using Selravo.Atlas.Application.Connectors;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

/// <summary>
/// V1 route group for connector endpoints (read-only list)
/// under the <c>/api/v1/*</c> sub-tree.
/// </summary>
public static class V1ConnectorEndpoints
{
    /// <summary>Maps all connector endpoints under the V1 API tree.</summary>
    public static void MapV1ConnectorEndpoints(
        this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // Every route added to this group inherits the v1 document group and the auth requirement
        // built from configuration.
        var group = app.MapGroup("/api/v1/connectors")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        group.MapGet("", GetConnectors)
            .WithName("V1GetConnectors")
            .WithSummary("List currently-registered connectors (stable connectorId identity)")
            .Produces<IReadOnlyList<V1ConnectorEntry>>()
            .WithTags("Connectors");
    }

    private static async Task<IResult> GetConnectors(ISender sender, CancellationToken ct)
    {
        var queryResult = await sender.Send(new GetConnectorStatusQuery(), ct);
        // Returning here on failure keeps Value from being read when the query did not succeed.
        if (!queryResult.IsSuccess) return queryResult.Error.ToHttpResult();
        // The status entry's ConnectionId fills the record's TransportId position, so the field
        // appears under that name on the wire.
        var entries = queryResult.Value.Select(e => new V1ConnectorEntry(
            e.ConnectorId, e.DisplayName, e.DatasourceCount, e.RegisteredAt, e.ConnectionId)).ToArray();
        return Results.Ok(entries);
    }
}

/// <summary>A connector status entry. Mirrors <see cref="ConnectorStatusEntry"/>.</summary>
public sealed record V1ConnectorEntry(
    string ConnectorId,
    string DisplayName,
    int DatasourceCount,
    DateTimeOffset RegisteredAt,
    string? TransportId = null);
