using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Application.V2.Domains.Query;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Domain *instance* endpoints — classified instance listing, instance
/// identity, instance relationships and current instance values, served off a
/// domain's compiled world.
///
/// <para>
/// All endpoints are read-only. Mapped at
/// <c>/app/branches/{branch}/domains/{domain}/instances</c>.
/// </para>
/// </summary>
public static class AppInstanceEndpoints
{
    /// <summary>Add the domain instance endpoints to a route group.</summary>
    public static RouteGroupBuilder MapInstanceEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // Each instance route gets the same conditional "UiAccess" policy. Any new route added
        // here needs its own check, because the group itself carries no authorization.
        var instances = group.MapGet("/instances", ListInstances).ExcludeFromDescription();
        if (authEnabled)
            instances.RequireAuthorization("UiAccess");

        var instanceIdentity = group.MapGet("/instances/{instanceId}", GetInstance).ExcludeFromDescription();
        if (authEnabled)
            instanceIdentity.RequireAuthorization("UiAccess");

        var instanceRelationships = group.MapGet("/instances/{instanceId}/relationships", GetInstanceRelationships).ExcludeFromDescription();
        if (authEnabled)
            instanceRelationships.RequireAuthorization("UiAccess");

        var instanceValues = group.MapGet("/instances/{instanceId}/values", GetInstanceValues).ExcludeFromDescription();
        if (authEnabled)
            instanceValues.RequireAuthorization("UiAccess");

        return group;
    }

    /// <summary>
    /// Classified instance listing, optionally filtered by type or roots and paged.
    /// </summary>
    private static async Task<IResult> ListInstances(
        string branch,
        string domain,
        HttpContext context,
        [FromServices] ISender sender,
        CancellationToken ct,
        [FromQuery] string? type = null,
        [FromQuery] bool? roots = null,
        [FromQuery] int? page = null,
        [FromQuery] int? pageSize = null)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Filter and paging values are forwarded as given, with nulls for missing values; defaults
        // and range limits for page and pageSize are left to the query.
        var result = await sender.Send(new GetDomainInstancesQuery(branch, domain, type, roots, page, pageSize), ct);
        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>Classified instance identity lookup — one instance by element id (or HTTP 404), drawn from the full domain-instances listing, filtered by the decoded <c>instanceId</c>.</summary>
    private static async Task<IResult> GetInstance(
        string branch,
        string domain,
        string instanceId,
        HttpContext context,
        [FromServices] ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // The route value is already bound from the URL-encoded path,
        // but we unescape it again defensively.
        var elementId = Uri.UnescapeDataString(instanceId);

        // The instance is found by fetching the entire listing in a single page (PageSize =
        // int.MaxValue) and filtering in memory, so the cost grows with the domain's instance
        // count. Page 1 with the maximum size ensures no instance is cut off by paging.
        var result = await sender.Send(new GetDomainInstancesQuery(branch, domain, TypeUri: null, Roots: null, Page: 1, PageSize: int.MaxValue), ct);
        if (!result.IsSuccess)
            return result.Error.ToHttpResult();

        // Matching is ordinal and case-sensitive; if two items share an element id, the first in
        // listing order wins.
        var instance = result.Value.Items.FirstOrDefault(i => string.Equals(i.ElementId, elementId, StringComparison.Ordinal));
        // A missing instance is reported here as a 404 problem response. This is different from a
        // failed query, which uses the query's own error mapping above.
        if (instance is null)
            return Results.Problem(
                detail: $"Instance '{elementId}' was not found in the compiled world for domain '{domain}'.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                type: "https://docs.example/errors/not-found");

        return Results.Ok(instance);
    }

    /// <summary>
    /// Instance relationships — the relationships of one instance, optionally filtered by <c>?direction=</c>.
    /// </summary>
    private static async Task<IResult> GetInstanceRelationships(
        string branch,
        string domain,
        string instanceId,
        HttpContext context,
        [FromServices] ISender sender,
        CancellationToken ct,
        [FromQuery] string? direction = null)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // The same unescape as in the identity lookup is applied, so all instance routes resolve
        // the same element id from a given path segment.
        var elementId = Uri.UnescapeDataString(instanceId);
        // The direction value is passed through unvalidated; whether a null or unknown direction
        // is accepted is up to the query handler.
        var result = await sender.Send(new GetInstanceRelationshipsQuery(branch, domain, elementId, direction), ct);
        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Instance values — the current value of one instance.
    /// </summary>
    private static async Task<IResult> GetInstanceValues(
        string branch,
        string domain,
        string instanceId,
        HttpContext context,
        [FromServices] ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var elementId = Uri.UnescapeDataString(instanceId);
        var result = await sender.Send(new GetInstanceValuesQuery(branch, domain, elementId), ct);
        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>Map the domain instance endpoints under the branch/domain route group.</summary>
    public static IEndpointRouteBuilder MapAppInstanceEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var authEnabled = configuration.IsAuthEnabled();
        MapInstanceEndpoints(app.MapGroup("/app/branches/{branch}/domains/{domain}"), authEnabled);
        return app;
    }
}
