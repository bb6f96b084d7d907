using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using MediatR;
using Selravo.Atlas.Application.App.CardMetadata;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Card metadata endpoint — aggregate per-card ontology counts + libraries-used
/// for either the catalog or the home page.
/// </summary>
public static class CardMetadataEndpoints
{
    /// <summary>
    /// Maps the card-metadata endpoint under the <c>/app/v1/branches/{branch}</c> route.
    /// </summary>
    /// <param name="app">The endpoint route builder.</param>
    /// <param name="configuration">Configuration used to resolve auth state.</param>
    public static void MapAppCardMetadataEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var authEnabled = Selravo.Atlas.Auth.AuthExtensions.IsAuthEnabled(configuration);

        var group = app.MapGet(
                "/app/v1/branches/{branch}/card-metadata",
                GetCardMetadata)
            .WithGroupName("ui")
            .WithName("AppGetCardMetadata")
            .WithSummary("Aggregate per-card ontology counts + libraries-used for catalog/home cards")
            .WithTags("CardMetadata");

        // When auth is disabled the endpoint is mapped with no authorization requirement at all.
        if (authEnabled)
        {
            group.RequireAuthorization("UiAccess");
        }
    }

    private static async Task<IResult> GetCardMetadata(
        string branch,
        [FromQuery] string? scope,
        [FromQuery] string? ids,
        HttpContext context,
        [FromServices] ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // A missing or blank ids value becomes null instead of an empty list, so the query can
        // treat it as "no id filter". Example: " a, ,b " gives ["a", "b"], because blank entries
        // are dropped after trimming.
        var idList = string.IsNullOrWhiteSpace(ids)
            ? null
            : ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Branch is passed as bound, without the route-segment decoding used by the library-import
        // endpoints.
        var result = await sender.Send(new GetCardMetadataQuery(branch, scope, idList), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }
}
