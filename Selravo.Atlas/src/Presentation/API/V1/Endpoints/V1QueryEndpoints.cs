using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using MediatR;
using Selravo.Atlas.Application.V2.Domains.Query;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

/// <summary>
/// Maps the versioned query route for one branch and domain. Every route in the group shares the v1
/// document grouping and the Atlas API auth requirement.
/// </summary>
public static class V1QueryEndpoints
{
    public static void MapV1QueryEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var group = app.MapGroup("/api/v1/branches/{branch}/domains/{domain}")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        group.MapPost("/queries", ExecuteQueries)
            .WithName("V1ExecuteQueries")
            .WithSummary("Execute a Cypher query against the compiled knowledge graph")
            .WithDescription("Runs a Cypher query over the compiled World for (branch, domain). " +
                             "Set \"projections\": true in the body to opt into enrichment " +
                             "(classesTouched + per-class durable instance URNs). " +
                             "Returns 400 (Query.NotCompiled, carried in the `code` extension) when the domain has not been compiled.")
            .WithTags("Domain / Queries")
            .Produces<V1QueryResultResponse>(200)
            .Accepts<V1QueryRequest>("application/json")
            .Produces(400);
    }

    /// <summary>
    /// Runs a Cypher query for (branch, domain). With projections on, rows come back together with
    /// the classes and instances the query touched; otherwise only rows are returned.
    /// </summary>
    private static async Task<IResult> ExecuteQueries(
        string branch,
        string domain,
        [FromBody] V1QueryRequest request,
        HttpContext context,
        ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        // This check rejects null, empty and whitespace-only queries before any handler is
        // dispatched, so those requests never reach the compiled graph.
        if (string.IsNullOrWhiteSpace(request.Cypher))
        {
            return Results.Problem(
                title: "Invalid Request",
                detail: "Cypher query string is required.",
                statusCode: StatusCodes.Status400BadRequest,
                type: "https://atlas.example/errors/invalid-request");
        }

        // Projections is a nullable bool, so both an omitted value and false take the plain path
        // below. Only an explicit true returns the enrichment shape.
        if (request.Projections == true)
        {
            var filterResult = await sender.Send(
                new ExecuteCypherFilterQuery(branch, domain, request.Cypher, request.Parameters), ct);

            if (filterResult.IsFailure)
            {
                // Failures on both paths go through the same mapping, so a not-compiled domain
                // gives the same 400 with a `code` extension either way.
                return ToQueryProblem(filterResult.Error);
            }

            var filter = filterResult.Value;
            // The inner collections are materialised into arrays so the response records hold the
            // concrete types they declare. Each row stays one array, with one value per column.
            return Results.Ok(new V1QueryFilterResponse(
                Columns: filter.Columns.ToArray(),
                Data: filter.Data.Select(row => row.ToArray()).ToArray(),
                ClassesTouched: filter.ClassesTouched.ToArray(),
                InstanceIdsByClass: filter.InstanceUrnsByClass
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray())));
        }

        // This query type takes domain before branch, which is the reverse of the filter query
        // above.
        var result = await sender.Send(new ExecuteCypherQuery(domain, branch, request.Cypher, request.Parameters), ct);
        if (result.IsFailure)
        {
            return ToQueryProblem(result.Error);
        }

        // Without projections the body is only the parallel Columns/Data arrays.
        return Results.Ok(new V1QueryResultResponse(
            Columns: result.Value.Columns.ToArray(),
            Data: result.Value.Data.Select(row => row.ToArray()).ToArray()));
    }

    /// <summary>Maps a query failure to its wire form.
    /// A validation failure, or a Failure of the query itself (not compiled, syntax,
    /// semantics), gets a plain 400 with the error key carried in
    /// the `code` extension; every other failure keeps the standard
    /// ErrorType→status mapping.</summary>
    private static IResult ToQueryProblem(Core.Domain.Abstractions.Error error) =>
        error.ErrorCode is Core.Domain.Abstractions.ErrorType.Validation or Core.Domain.Abstractions.ErrorType.Failure
            ? Results.Problem(
                title: "Invalid Request",
                detail: error.Message,
                statusCode: StatusCodes.Status400BadRequest,
                type: "https://atlas.example/errors/invalid-request",
                extensions: new Dictionary<string, object?> { ["code"] = error.Key })
            : error.ToHttpResult();
}

/// <summary>Request body for /queries.</summary>
/// <param name="Cypher">Cypher string.</param>
/// <param name="Parameters">Optional $name → JSON-shaped value bindings.</param>
/// <param name="Projections">When true, the response carries class + instance
/// enrichment ("classesTouched", "instanceIdsByClass") alongside rows.</param>
public record V1QueryRequest(
    string Cypher,
    Dictionary<string, object?>? Parameters = null,
    bool? Projections = null);

/// <summary>Response: column names + rows as parallel arrays of values.</summary>
/// <param name="Columns">Column names in result order.</param>
/// <param name="Data">Rows; each row has one value per column.</param>
public record V1QueryResultResponse(string[] Columns, object?[][] Data);

/// <summary>Response when Projections=true: columns/data plus enrichment fields.</summary>
/// <param name="Columns">Column names in result order.</param>
/// <param name="Data">Rows.</param>
/// <param name="ClassesTouched">Distinct class URNs whose instances matched the query.</param>
/// <param name="InstanceIdsByClass">Per class URN → distinct durable instance URNs
/// the query depends on.</param>
public record V1QueryFilterResponse(
    string[] Columns,
    object?[][] Data,
    string[] ClassesTouched,
    Dictionary<string, string[]> InstanceIdsByClass);
