/*
 * Adds `GET /collectors` to the given group. It sends a GetCollectorsQuery through MediatR and
 * turns a successful result into per-collector DTOs via CollectorCatalogMapper. A failed result
 * becomes a 404 carrying the error.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Historian.Application.Collectors;
using Selravo.Historian.Auth;
using Selravo.Historian.Collectors;

namespace Selravo.Historian.App;

public static class CollectorAppEndpoints
{
    /// <summary>Live collectors and their plugins - the management UI roster. UiAccess is required
    /// only when authentication is enabled.</summary>
    public static RouteGroupBuilder MapCollectorEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var collectors = group.MapGet(
            "/collectors",
            async ([FromServices] ISender sender, CancellationToken cancellationToken) =>
            {
                var result = await sender.Send(new GetCollectorsQuery(), cancellationToken);
                // A failed query is reported as 404 with the error as body, not as a server error.
                return result.IsSuccess
                    ? Results.Ok(CollectorCatalogMapper.Map(result.Value))
                    : Results.NotFound(result.Error);
            })
            .ExcludeFromDescription();

        if (authEnabled)
            collectors.RequireAuthorization(AuthExtensions.AuthPolicies.UiAccess);

        return group;
    }
}
