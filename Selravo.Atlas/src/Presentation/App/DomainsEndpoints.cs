/*
 * Registers the web-client domain endpoints under /app/domains. Each handler builds a query or
 * command, sends it through the MediatR sender, and converts a failed result into an HTTP response
 * with ToHttpResult. The list, read and export routes are hidden from the API description and,
 * when auth is enabled, require the UiAccess policy. The write routes are marked AllowAnonymous at
 * routing level; inside the handler they call AppAuthGate.RequireAdmin and then stamp the author
 * taken from the request context. MapAppDomainsEndpoints reads the auth setting from configuration
 * and passes the route group to MapDomainsEndpoints.
 */
using MediatR;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Application.Export;
using Selravo.Atlas.Application.Import;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Presentation.API.Endpoints;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.V1;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Web-client-tier endpoints for domains under <c>/app/domains/*</c>.
/// </summary>
public static class AppDomainsEndpoints
{
    /// <summary>
    /// The authEnabled flag decides whether the three read routes get the UiAccess policy. It is
    /// also captured by every write handler, which passes it to the admin check.
    /// </summary>
    public static RouteGroupBuilder MapDomainsEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var getAll = group.MapGet("", GetAllDomains).ExcludeFromDescription();
        if (authEnabled)
        {
            getAll.RequireAuthorization("UiAccess");
        }

        var getOne = group.MapGet("/{domain}", GetDomain).ExcludeFromDescription();
        if (authEnabled)
        {
            getOne.RequireAuthorization("UiAccess");
        }

        var export = group.MapGet("/{domain}/export", ExportDomain).ExcludeFromDescription();
        if (authEnabled)
        {
            export.RequireAuthorization("UiAccess");
        }

        // App mutation tier — admin role + trusted sign-in author.

        group.MapPost("", async (
            [FromBody] CreateV1DomainRequest request,
            [FromServices] ISender sender,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            // A non-null value from the admin check is the refusal response and is returned before
            // anything is sent. With the route marked AllowAnonymous, this call is the access
            // check for creation.
            if (AppAuthGate.RequireAdmin(ctx, authEnabled) is { } forbidden)
                return forbidden;
            // The with expression overrides whatever CreatedBy ToCommand produced, so the author
            // comes from the request context and not the body. On success the Location points at
            // /app/domains/{name}, and the response body reports hasOntology as false.
            var result = await sender.Send(request.ToCommand() with { CreatedBy = WriteAuthorResolver.ResolveWriteAuthor(ctx) }, ct);
            return result.IsFailure
                ? result.Error.ToHttpResult()
                : Results.Created($"/app/domains/{request.name}", new { name = request.name, hasOntology = false });
        }).ExcludeFromDescription().AllowAnonymous();

        group.MapPost("/import/inspect", async (HttpContext ctx, [FromServices] ISender sender, CancellationToken ct, [FromQuery] string? branch) =>
        {
            if (AppAuthGate.RequireAdmin(ctx, authEnabled) is { } forbidden)
                return forbidden;
            // ReadArchiveAsync yields either an archive or an error response. The archive! below
            // relies on the archive being set whenever readError is null.
            var (archive, readError) = await ModelImportEndpointSupport.ReadArchiveAsync(ctx, ct);
            if (readError is not null)
            {
                return readError;
            }

            // Inspection uses domain scope and the optional branch. Its result is mapped through
            // the same ToDto as the import route.
            var result = await sender.Send(new InspectModelImportQuery(ImportScope.Domain, branch, archive!), ct);
            return result.IsFailure
                ? result.Error.ToHttpResult()
                : Results.Ok(ModelImportEndpointSupport.ToDto(result.Value));
        }).ExcludeFromDescription().AllowAnonymous();

        group.MapPost("/import", async (
            HttpContext ctx,
            [FromServices] ISender sender,
            CancellationToken ct,
            [FromQuery] string? branch,
            [FromQuery(Name = "name")] string[]? name) =>
        {
            if (AppAuthGate.RequireAdmin(ctx, authEnabled) is { } forbidden)
                return forbidden;
            var (archive, readError) = await ModelImportEndpointSupport.ReadArchiveAsync(ctx, ct);
            if (readError is not null)
            {
                return readError;
            }

            // The name filter may repeat in the query string, for example ?name=a&name=b. When it
            // is absent it becomes an empty array, so the command never receives null.
            var result = await sender.Send(
                new ImportModelCommand(ImportScope.Domain, branch, archive!, name ?? Array.Empty<string>(), WriteAuthorResolver.ResolveWriteAuthor(ctx)),
                ct);
            return result.IsFailure
                ? result.Error.ToHttpResult()
                : Results.Ok(ModelImportEndpointSupport.ToDto(result.Value));
        }).ExcludeFromDescription().AllowAnonymous();

        group.MapPut("/{domain}", async (
            string domain,
            [FromBody] AppUpdateDomainRequest request,
            [FromServices] ISender sender,
            HttpContext ctx,
            CancellationToken ct,
            [FromQuery] string? branch) =>
        {
            if (AppAuthGate.RequireAdmin(ctx, authEnabled) is { } forbidden)
                return forbidden;
            // Only the description can be changed here. The domain comes from the route and the
            // optional branch from the query.
            var result = await sender.Send(
                new UpdateDomainCommand(domain, request.Description, branch, WriteAuthorResolver.ResolveWriteAuthor(ctx)),
                ct);
            return result.IsFailure
                ? result.Error.ToHttpResult()
                : Results.Ok(new { domain = result.Value.Domain, description = result.Value.Description });
        }).ExcludeFromDescription().AllowAnonymous();

        group.MapDelete("/{domain}", async (
            string domain,
            [FromServices] ISender sender,
            HttpContext ctx,
            CancellationToken ct,
            [FromQuery] string? branch) =>
        {
            if (AppAuthGate.RequireAdmin(ctx, authEnabled) is { } forbidden)
                return forbidden;
            var result = await sender.Send(
                new DeleteDomainCommand(domain, branch, WriteAuthorResolver.ResolveWriteAuthor(ctx)),
                ct);
            if (result.IsFailure)
            {
                return result.Error.ToHttpResult();
            }

            var outcome = result.Value;
            // A successful result with Deleted false means the delete was blocked by dependents,
            // not that it failed.
            if (outcome.Deleted)
            {
                return Results.NoContent();
            }

            var dependents = outcome.Dependents
                .Select(d => new DeleteBlockedDependent(d.Id, d.Name, d.Kind, d.ReferenceType))
                .ToList();
            // The noun follows the count: one dependent gives "referenced by 1 domain", three give
            // "referenced by 3 domains".
            var message =
                $"Cannot delete '{domain}' — it is referenced by {outcome.Dependents.Count} {(outcome.Dependents.Count == 1 ? "domain" : "domains")}.";
            // The blocked case answers with the DeleteBlocked problem, naming the target as kind
            // "domain" and listing each dependent's id, name, kind and reference type.
            return V1Problems.DeleteBlocked(
                new DeleteBlockedTarget(domain, "domain"),
                dependents,
                message);
        }).ExcludeFromDescription().AllowAnonymous();

        return group;
    }

    /// <summary>
    /// When the query string has no branch, null is passed on in GetAllDomainsQuery. Each item is
    /// reduced to name, hasOntology and description.
    /// </summary>
    private static async Task<IResult> GetAllDomains([FromServices] ISender sender, CancellationToken ct, [FromQuery] string? branch = null)
    {
        var result = await sender.Send(new GetAllDomainsQuery(branch), ct);
        return result.IsFailure
            ? result.Error.ToHttpResult()
            : Results.Ok(result.Value.Select(d => new { name = d.Name, hasOntology = d.HasOntology, description = d.Description }));
    }

    /// <summary>
    /// Unlike the list and export routes, this lookup takes no branch parameter.
    /// </summary>
    private static async Task<IResult> GetDomain(string domain, [FromServices] ISender sender, CancellationToken ct)
    {
        var result = await sender.Send(new GetDomainInfoQuery(domain), ct);
        if (result.IsFailure)
        {
            return result.Error.ToHttpResult();
        }

        var d = result.Value;
        return Results.Ok(new { name = d.Name, hasOntology = d.HasOntology, description = d.Description });
    }

    private static async Task<IResult> ExportDomain(string domain, ISender sender, CancellationToken ct, [FromQuery] string? branch = null)
    {
        // The export is served as an application/zip download under the file name the query
        // returns, with range requests turned off.
        var result = await sender.Send(new ExportModelQuery(ExportScope.Domain, domain, branch), ct);
        return result.IsFailure
            ? result.Error.ToHttpResult()
            : Results.File(result.Value.Content, "application/zip",
                result.Value.FileName, enableRangeProcessing: false);
    }

    public static IEndpointRouteBuilder MapAppDomainsEndpoints(this IEndpointRouteBuilder app, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // The auth setting is read once, when the routes are mapped.
        MapDomainsEndpoints(app.MapGroup("/app/domains"), authEnabled: configuration.IsAuthEnabled());
        return app;
    }
}

/// <summary>PUT /app/domains/{domain} body.</summary>
public sealed record AppUpdateDomainRequest(string? Description);
