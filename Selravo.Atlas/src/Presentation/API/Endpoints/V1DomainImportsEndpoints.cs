using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.Domains.Imports;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.Endpoints;

/// <summary>
///     Branch-scoped domain-import endpoints under
///     <c>/api/v1/branches/{branch}/domains/{domain}/imports</c>, to list, add and remove the libraries
///     a domain imports.
/// </summary>
public static class V1DomainImportsEndpoints
{
    public static void MapV1DomainImportsEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var group = app.MapGroup("/api/v1/branches/{branch}/domains/{domain}/imports")
            .WithGroupName("v1")
            .WithTags("Domain / Imports")
            .RequireAtlasApiAuth(configuration);

        group.MapGet("", GetDomainImports)
            .WithName("V1GetDomainImports")
            .WithSummary("List the libraries a domain imports (branch-scoped)")
            .Produces<IReadOnlyList<string>>()
            .ProducesProblem(404);

        group.MapPost("", AddDomainImport)
            .WithName("V1AddDomainImport")
            .WithSummary("Import a library into a domain")
            .Produces<DomainImportResult>(StatusCodes.Status201Created)
            .ProducesProblem(400).ProducesProblem(404).ProducesProblem(409);

        group.MapDelete("/{library}", RemoveDomainImport)
            .WithName("V1RemoveDomainImport")
            .WithSummary("Remove a library import from a domain")
            .Produces(StatusCodes.Status204NoContent)
            .ProducesProblem(404).ProducesProblem(409);
    }

    private static async Task<IResult> GetDomainImports(string branch, string domain, HttpContext context,
        ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(
            new GetDomainImportsQuery(domain, RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch)), ct);
        return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
    }

    private static async Task<IResult> AddDomainImport(string branch, string domain,
        [FromBody] AddV1ImportRequest body, HttpContext context, ISender sender, CancellationToken ct)
    {
        // The write author comes from the request context, not from the body.
        var result = await sender.Send(
            new AddDomainImportCommand(domain, body.Library,
                RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch),
                WriteAuthorResolver.ResolveWriteAuthor(context)), ct);
        // Sent through Results.Json so the status is 201 with the result as body, but no Location
        // header is set.
        return result.IsSuccess ? Results.Json(result.Value, statusCode: StatusCodes.Status201Created)
            : result.Error.ToHttpResult();
    }

    private static async Task<IResult> RemoveDomainImport(string branch, string domain, string library,
        HttpContext context, ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(
            new RemoveDomainImportCommand(domain, library,
                RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch),
                WriteAuthorResolver.ResolveWriteAuthor(context)), ct);
        return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
    }
}
