/*
 * Maps four read-only GET routes for compiled instances under one route group keyed by branch and
 * domain, with API auth applied to the whole group. Each handler decodes the branch route value,
 * builds a MediatR query from route and query-string values, and sends it through ISender. A
 * successful result becomes a 200 with its value, and a failed one is turned into an HTTP result
 * by its error. Single-instance lookup has no query of its own: it reuses the list query and
 * filters the items in memory.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.V2.Domains.Query;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

public static class V1InstanceEndpoints
{
    /// <summary>
    /// Extension method to call while wiring the app; the configuration is used only to set up the
    /// group's auth requirement.
    /// </summary>
    public static void MapV1InstanceEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // Every route below inherits the {branch} and {domain} parameters and the auth requirement
        // from this group, so handlers must declare matching parameter names.
        var v1 = app.MapGroup("/api/v1/branches/{branch}/domains/{domain}")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        v1.MapGet("/instances", ListInstances)
            .WithName("V1ListInstances")
            .Produces<DomainInstancesResponse>()
            .ProducesProblem(404)
            .WithSummary("List compiled A-Box instances with optional type-filter and pagination")
            .WithDescription("Returns a paginated list of instances in the compiled World for the given (branch, domain) pair. " +
                             "Filter by ?type= (full URI, with subclass expansion) and/or ?roots=true (instances with no incoming A-Box edges). " +
                             "Returns 400 when the domain has not been compiled.")
            .WithTags("Domain / Instances");

        v1.MapGet("/instances/{instanceId}", GetInstance)
            .WithName("V1GetInstance")
            .Produces<InstanceRecord>()
            .ProducesProblem(404)
            .WithSummary("Get a single compiled instance by elementId (percent-encoded URN)")
            .WithDescription("Reads one instance from the compiled World by its durable elementId. " +
                             "The {instanceId} path segment must be percent-encoded (colons → %3A etc.). " +
                             "Returns 400 when the domain has not been compiled; 404 when the instance is not " +
                             "present in the compiled World.")
            .WithTags("Domain / Instances");

        v1.MapGet("/instances/{instanceId}/relationships", GetInstanceRelationships)
            .WithName("V1GetInstanceRelationships")
            .Produces<InstanceRelationshipsResponse>()
            .ProducesProblem(404)
            .WithSummary("Traverse relationships for a compiled instance")
            .WithDescription("Returns the set of A-Box edges involving the specified instance. " +
                             "Use ?direction=outgoing|incoming|both (default: both) to restrict traversal. " +
                             "Returns 400 when the domain has not been compiled; 404 when the instance is not " +
                             "present in the compiled World.")
            .WithTags("Domain / Instances");

        v1.MapGet("/instances/{instanceId}/values", GetInstanceValues)
            .WithName("V1GetInstanceValues")
            .Produces<InstanceValuesResponse>()
            .ProducesProblem(404)
            .WithSummary("Read current property values (VQT snapshot) for a compiled instance")
            .WithDescription("Returns a VQT property-value snapshot for the specified instance. " +
                             "This is a pull-read (snapshot at call time); for live values subscribe to the value hub. " +
                             "Returns 400 when the domain has not been compiled; 404 when the instance is not " +
                             "present in the compiled World.")
            .WithTags("Domain / Instances");
    }

    /// <summary>
    /// The optional query-string values are passed through unchanged, with no validation or
    /// defaulting here, so a missing value reaches the query as null.
    /// </summary>
    private static async Task<IResult> ListInstances(
        string branch,
        string domain,
        HttpContext context,
        ISender sender,
        CancellationToken ct,
        [FromQuery] string? type     = null,
        [FromQuery] bool?   roots    = null,
        [FromQuery] int?    page     = null,
        [FromQuery] int?    pageSize = null)
    {
        // Only branch goes through the route decoder, which reads the raw value from the
        // HttpContext; domain is used as bound.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(
            new GetDomainInstancesQuery(branch, domain, type, roots, page, pageSize), ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetInstance(
        string branch,
        string domain,
        string instanceId,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Decode the percent-encoded URN supplied by the SDK.
        var elementId = Uri.UnescapeDataString(instanceId);

        // Delegate to the instances query with page=1 & pageSize=int.MaxValue, then
        // filter for the matching elementId so we read one instance from the compiled World.
        var result = await sender.Send(
            new GetDomainInstancesQuery(branch, domain, TypeUri: null, Roots: null, Page: 1, PageSize: int.MaxValue),
            ct);

        // A failed list query, such as an uncompiled domain, is returned as-is before any lookup,
        // so its error status passes through to the caller.
        if (!result.IsSuccess)
            return result.Error.ToHttpResult();

        // Ordinal comparison means the id must match exactly, including case. If several items
        // shared an id, the first in the query's order would be returned.
        var match = result.Value.Items
            .FirstOrDefault(i => string.Equals(i.ElementId, elementId, StringComparison.Ordinal));

        // When there is no match, the handler builds its own 404 problem naming the decoded id and
        // the domain, because the query itself succeeded.
        return match is not null
            ? Results.Ok(match)
            : Results.Problem(
                detail: $"Instance '{elementId}' was not found in the compiled world for domain '{domain}'.",
                statusCode: 404,
                title: "Not Found",
                type: "https://docs.example/errors/not-found");
    }

    /// <summary>
    /// Direction is forwarded as a raw string, including null; how outgoing, incoming or both are
    /// told apart is left to the query.
    /// </summary>
    private static async Task<IResult> GetInstanceRelationships(
        string branch,
        string domain,
        string instanceId,
        HttpContext context,
        ISender sender,
        CancellationToken ct,
        [FromQuery] string? direction = null)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // The same unescaping as GetInstance, so both routes accept identical instanceId segments.
        var elementId = Uri.UnescapeDataString(instanceId);

        var result = await sender.Send(
            new GetInstanceRelationshipsQuery(branch, domain, elementId, direction), ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>
    /// Unlike GetInstance, this sends a dedicated query keyed by elementId, so a missing instance
    /// is reported through the result's error.
    /// </summary>
    private static async Task<IResult> GetInstanceValues(
        string branch,
        string domain,
        string instanceId,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Unescaped for the same reason as the other instance routes, so one encoded id works
        // across all of them.
        var elementId = Uri.UnescapeDataString(instanceId);

        var result = await sender.Send(
            new GetInstanceValuesQuery(branch, domain, elementId), ct);

        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }
}
