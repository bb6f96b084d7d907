using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using MediatR;
using Selravo.Atlas.Application.Connectors;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Extension methods for mapping the connector observables into the Atlas /app/ surface.
/// </summary>
public static class ConnectorAppEndpoints
{
    /// <summary>
    /// Maps the portal connector observables onto a /app/ route group.
    /// </summary>
    /// <param name="group">The /app/ route group.</param>
    /// <param name="authEnabled">Whether auth is enabled for route authorization.</param>
    /// <returns>The route group for chaining.</returns>
    public static RouteGroupBuilder MapConnectorEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // Each connector route is authorized on its own; they share a plain /app group that
        // carries no policy of its own.
        var connectorsEndpoint = group.MapGet("/connectors", GetConnectors)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            connectorsEndpoint.RequireAuthorization("UiAccess");
        }

        var catalog = group.MapGet("/connectors/catalog", GetCatalog)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            catalog.RequireAuthorization("UiAccess");
        }

        // This template comes after the literal /connectors/catalog route; ASP.NET Core routing
        // still prefers the literal segment, so "catalog" is never taken as a connectorId.
        var catalogForConnector = group.MapGet("/connectors/{connectorId}/catalog", GetCatalogForConnector)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            catalogForConnector.RequireAuthorization("UiAccess");
        }

        // The literal alias-collisions segment likewise takes precedence over the {connectorId}
        // parameter when the paths overlap.
        var aliasCollisions = group.MapGet("/connectors/alias-collisions", GetAliasCollisions)
            .ExcludeFromDescription();
        if (authEnabled)
        {
            aliasCollisions.RequireAuthorization("UiAccess");
        }

        return group;
    }

    /// <summary>
    /// Maps all Atlas connector-observable endpoints onto the /app/ group.
    /// </summary>
    /// <param name="app">The endpoint route builder.</param>
    /// <param name="configuration">Configuration used to resolve auth state.</param>
    /// <returns>The endpoint route builder for chaining.</returns>
    public static IEndpointRouteBuilder MapAppConnectorEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        var authEnabled = Selravo.Atlas.Auth.AuthExtensions.IsAuthEnabled(configuration);

        _ = MapConnectorEndpoints(app.MapGroup("/app"), authEnabled);

        return app;
    }

    /// <summary>
    /// A null connector id asks the mapper to project every connector in the registry snapshot.
    /// </summary>
    private static IResult GetCatalog([FromServices] IConnectorRegistry registry) =>
        Results.Ok(ConnectorCatalogMapper.Project(registry.Snapshot(), null));

    /// <summary>
    /// The connectorId is passed straight to the mapper; how an unknown id is answered is left to
    /// the projection, which here always yields a 200.
    /// </summary>
    private static IResult GetCatalogForConnector(string connectorId, [FromServices] IConnectorRegistry registry) =>
        Results.Ok(ConnectorCatalogMapper.Project(registry.Snapshot(), connectorId));

    /// <summary>
    /// Collisions come straight from the registry with no mediator round trip, so this route never
    /// produces an error result here.
    /// </summary>
    private static IResult GetAliasCollisions([FromServices] IConnectorRegistry registry) =>
        Results.Ok(registry.AliasCollisions());

    private static async Task<IResult> GetConnectors(ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetConnectorStatusQuery(), ct);
        // Failures are returned before projecting, so Value is only read on success.
        if (!result.IsSuccess)
        {
            return result.Error.ToHttpResult();
        }

        // Shape: {connectorId, displayName, datasourceCount, registeredAt,
        // transportId}; transportId is the ConnectionId.
        var view = result.Value.Select(static e => new AppConnectorEntry(
            e.ConnectorId,
            e.DisplayName,
            e.DatasourceCount,
            e.RegisteredAt,
            e.ConnectionId)).ToArray();

        return Results.Ok(view);
    }
}

/// <summary>
/// Portal-shaped connector entry;
/// transportId is absent (null) when the producer does not report one.
/// </summary>
/// <param name="ConnectorId">Stable connector id.</param>
/// <param name="DisplayName">Human-readable name.</param>
/// <param name="DatasourceCount">Number of registered datasources.</param>
/// <param name="RegisteredAt">Registration timestamp.</param>
/// <param name="TransportId">Optional opaque handle.</param>
public sealed record AppConnectorEntry(
    string ConnectorId,
    string DisplayName,
    int DatasourceCount,
    DateTimeOffset RegisteredAt,
    string? TransportId = null);

/// <summary>
/// Portal-shaped catalog row.
/// </summary>
/// <param name="ConnectorId">Stable connector id.</param>
/// <param name="DisplayName">Human-readable name.</param>
/// <param name="RegisteredAt">Registration timestamp.</param>
/// <param name="TransportId">Opaque handle (null when absent).</param>
/// <param name="Datasources">Datasources of the connector.</param>
public sealed record AppConnectorCatalogEntry(
    string ConnectorId,
    string DisplayName,
    DateTimeOffset RegisteredAt,
    string? TransportId,
    IReadOnlyList<AppDatasourceCatalogEntry> Datasources);
