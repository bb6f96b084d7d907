/*
 * Maps one hidden POST endpoint under /app that runs a Cypher query against a branch and domain,
 * requiring the "UiAccess" policy when auth is enabled. The handler decodes the branch value,
 * rejects a blank query, then sends one of two MediatR requests chosen by the Projections flag. It
 * turns the result into rows, or the error into an HTTP response.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Application.V2.Domains.Query;
using Selravo.Atlas.Auth;
using Selravo.Atlas.QueryEngine.Results;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// App-only query endpoints for the Portal UI. Branch/Domain in the route path.
/// Hidden from OpenAPI specification.
/// </summary>
public static class QueryAppEndpoints
{
    /// <summary>
    /// Maps branch-scoped query endpoints.
    /// Branch and Domain are mandatory path parameters.
    /// </summary>
    public static RouteGroupBuilder MapQueryEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var queryGroup = group.MapPost("/branches/{branch}/domains/{domain}/queries", ExecuteQueries)
            .ExcludeFromDescription();

        if (authEnabled)
        {
            queryGroup.RequireAuthorization("UiAccess");
        }

        return group;
    }

    /// <summary>
    /// Maps the query endpoints to the /app route group.
    /// </summary>
    public static IEndpointRouteBuilder MapAppQueryEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        var authEnabled = AuthExtensions.IsAuthEnabled(configuration);
        MapQueryEndpoints(app.MapGroup("/app"), authEnabled);
        return app;
    }

    private static async Task<IResult> ExecuteQueries(
        string branch,
        string domain,
        [Microsoft.AspNetCore.Mvc.FromBody] AppQueryRequest request,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        // The bound branch value is replaced by the decoder's reading of the "branch" route value
        // from the context; domain is used as bound.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // Null, empty and whitespace-only queries all stop here, before any request is sent.
        if (string.IsNullOrWhiteSpace(request.Cypher))
        {
            return Results.Problem(detail: "Cypher query string is required.", statusCode: 400, title: "Invalid Request", type: "https://api.example/errors/invalid-request");
        }

        // Projections is nullable, so only an explicit true takes the filter path; null and false
        // both run the plain query.
        if (request.Projections == true)
        {
            // ExecuteCypherFilterQuery takes branch before domain, while ExecuteCypherQuery below
            // takes domain first; keep each order when editing.
            var filterResult = await sender.Send(new ExecuteCypherFilterQuery(branch, domain, request.Cypher, request.Parameters), ct);
            if (filterResult.IsFailure)
            {
                return ToQueryProblem(filterResult.Error);
            }

            var filter = filterResult.Value;
            // Each sequence is copied into an array, and the per-class URN lists become a
            // dictionary of arrays stored in InstanceIdsByClass.
            return Results.Ok(new AppQueryFilterResponse(
                filter.Columns.ToArray(),
                filter.Data.Select(row => row.ToArray()).ToArray(),
                filter.ClassesTouched.ToArray(),
                filter.InstanceUrnsByClass.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.ToArray())));
        }

        var result = await sender.Send(new ExecuteCypherQuery(domain, branch, request.Cypher, request.Parameters), ct);
        if (result.IsFailure)
        {
            return ToQueryProblem(result.Error);
        }

        return Results.Ok(new AppQueryResultResponse(
            result.Value.Columns.ToArray(),
            result.Value.Data.Select(row => row.ToArray()).ToArray()));
    }

    private static IResult ToQueryProblem(Error error)
    {
        // Only Validation and Failure errors get this endpoint's own 400 problem, with the error
        // key under "code"; every other type goes through the shared ToHttpResult mapping.
        if (error.ErrorCode is not (ErrorType.Validation or ErrorType.Failure))
        {
            return error.ToHttpResult();
        }

        return Results.Problem(
            detail: error.Message,
            statusCode: 400,
            title: "Invalid Request",
            type: "https://api.example/errors/invalid-request",
            extensions: new Dictionary<string, object?>
            {
                ["code"] = error.Key,
            });
    }
}

/// <summary>
/// Parameters and Projections may be omitted; Parameters is passed to either query as given,
/// including null.
/// </summary>
public record AppQueryRequest(
    string Cypher,
    Dictionary<string, object?>? Parameters = null,
    bool? Projections = null);

public record AppQueryResultResponse(
    string[] Columns,
    object?[][] Data);

public record AppQueryFilterResponse(
    string[] Columns,
    object?[][] Data,
    string[] ClassesTouched,
    Dictionary<string, string[]> InstanceIdsByClass);
