/*
 * Serves two read-only GET routes that return validation status, one for a domain and one for a
 * library on a branch. Each handler swaps the bound branch value for what RouteSegmentDecoder
 * returns, sends a MediatR query and turns its Result into a response. A success becomes 200 with
 * the query's value as-is, and a failure goes through ToHttpResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using MediatR;
using Selravo.Atlas.Application.V2.Domains.Validation;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.V1.Endpoints;

public static class V1ValidationEndpoints
{
    public static void MapV1ValidationEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // Auth is applied per group, so a route mapped on app outside these two groups would not
        // require it.
        var group = app.MapGroup("/api/v1/branches/{branch}/domains/{domain}")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        group.MapGet("/validation", GetDomainValidation)
            .WithName("V1GetDomainValidation")
            .WithSummary("List outstanding validation violations for a domain (read-only, no compile)")
            .WithDescription(
                "Runs the validation pipeline over the domain and returns every violation found, errors and " +
                "warnings alike, without compiling or caching anything. This is the actionable to-do list behind " +
                "warn-on-save: a save into a draft session persists even with Error-severity violations " +
                "outstanding, and this is where they are read back. The owner of a draft session that is " +
                "strictly ahead of the target sees their draft's state; every other caller sees the target " +
                "branch's.")
            .WithTags("Domain / Validation")
            .Produces<ValidationStatusResponse>(200)
            .ProducesProblem(404);

        // The library routes get their own group because the route template differs, so the auth
        // call must be repeated here.
        var libraryGroup = app.MapGroup("/api/v1/branches/{branch}/libraries/{library}")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        libraryGroup.MapGet("/validation", GetLibraryValidation)
            .WithName("V1GetLibraryValidation")
            .WithSummary("List outstanding validation violations for a library (read-only)")
            .WithDescription(
                "Library twin of the domain validation read. Libraries go through the same relaxed write " +
                "path, so they need the same to-do list.")
            .WithTags("Library / Validation")
            .Produces<ValidationStatusResponse>(200)
            .ProducesProblem(404);
    }

    private static async Task<IResult> GetDomainValidation(
        string domain, string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        // Only branch is run through the decoder before the query is built; domain is passed
        // exactly as the router bound it.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetDomainValidationStatusQuery(domain, branch), ct);
        // No status override applies here, unlike the query endpoint's forced 400, so each
        // ErrorType keeps the standard mapping.
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> GetLibraryValidation(
        string library, string branch, HttpContext context, ISender sender, CancellationToken ct)
    {
        // Handler parameters bind by name, so their order (library before branch) does not need to
        // match the route template.
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetLibraryValidationStatusQuery(library, branch), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }
}
