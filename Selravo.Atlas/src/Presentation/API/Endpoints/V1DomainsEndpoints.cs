/*
 * Maps the v1 domain routes under one authenticated group, sends each request to MediatR as a
 * query or command, and turns the handler's result into an HTTP response. Handler failures go
 * through ToHttpResult, while successes are reshaped into v1 DTOs. Write routes attach an author
 * taken from the HTTP context. The list, update and delete routes also forward an optional branch
 * query value. Delete separates a finished removal from one blocked by dependents.
 */
using System.ComponentModel;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Atlas.Presentation.API.V1;

namespace Selravo.Atlas.Presentation.API.Endpoints;

public static class V1DomainsEndpoints
{
    /// <summary>
    /// Call this while registering endpoints; the configuration is handed to RequireAtlasApiAuth,
    /// and each route below inherits the group's "v1" name and auth requirement.
    /// </summary>
    public static void MapV1DomainsEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        var domains = app.MapGroup("/api/v1/domains")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        domains.MapGet("", GetAllDomains)
            .WithName("V1GetAllDomains")
            .WithSummary("List all available domains (no filesystem path on wire; optional ?branch scopes the listing to a git branch)")
            .Produces<IEnumerable<V1DomainSummary>>()
            .WithTags("Domains");

        domains.MapPost("", CreateDomain)
            .WithName("V1CreateDomain")
            .WithSummary("Create a new domain (camelCase body, RFC-9457 errors)")
            .Produces<V1DomainCreatedResponse>(201)
            .ProducesProblem(400)
            .ProducesProblem(409)
            .WithTags("Domains");

        domains.MapGet("/{domain}", GetDomain)
            .WithName("V1GetDomain")
            .WithSummary("Get a single domain by name (no filesystem path on wire)")
            .Produces<V1DomainSummary>()
            .ProducesProblem(404)
            .WithTags("Domains");

        domains.MapPut("/{domain}", UpdateDomain)
            .WithName("V1UpdateDomain")
            .WithSummary("Update a domain's editable metadata (description; the name is immutable)")
            .Produces<V1DescriptionUpdatedResponse>()
            .ProducesProblem(400)
            .ProducesProblem(404)
            .WithTags("Domains");

        domains.MapDelete("/{domain}", DeleteDomain)
            .WithName("V1DeleteDomain")
            .WithSummary("Hard-delete a domain (409 is RFC-9457 delete-blocked Problem)")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409)
            .WithTags("Domains");
    }

    private static async Task<IResult> GetAllDomains(
        ISender sender,
        CancellationToken ct,
        [FromQuery] string? branch = null)
    {
        // The branch value is forwarded unchanged, including null when the query string omits it.
        var result = await sender.Send(new GetAllDomainsQuery(branch), ct);
        if (result.IsFailure)
            return result.Error.ToHttpResult();

        // Only name, ontology flag and description reach the wire; ToList materialises the
        // projection before it is serialised.
        var summaries = result.Value.Select(d =>
            new V1DomainSummary(d.Name, d.HasOntology, d.Description)).ToList();
        return Results.Ok(summaries);
    }

    private static async Task<IResult> CreateDomain(
        [FromBody] CreateV1DomainRequest request,
        ISender sender,
        HttpContext context,
        CancellationToken ct)
    {
        // ToCommand leaves CreatedBy null, so the with-expression builds a new command record with
        // the author resolved from the request context.
        var command = request.ToCommand() with
        {
            CreatedBy = WriteAuthorResolver.ResolveWriteAuthor(context)
        };
        var result = await sender.Send(command, ct);
        // The response echoes the requested name rather than a value from the handler; a created
        // domain always has its ontology file.
        return result.IsFailure
            ? result.Error.ToHttpResult()
            : Results.Created(
                $"/api/v1/domains/{request.name}",
                new V1DomainCreatedResponse(request.name, HasOntology: true));
    }

    private static async Task<IResult> UpdateDomain(
        string domain,
        [FromBody] UpdateV1DomainRequest request,
        ISender sender,
        HttpContext context,
        CancellationToken ct,
        [FromQuery] string? branch = null)
    {
        // The author is resolved per request as in create, and the response is built from the
        // handler's returned domain and description rather than from the request body.
        var result = await sender.Send(new UpdateDomainCommand(
            domain, request.description, branch,
            WriteAuthorResolver.ResolveWriteAuthor(context)), ct);
        return result.IsFailure
            ? result.Error.ToHttpResult()
            : Results.Ok(new V1DescriptionUpdatedResponse(result.Value.Domain, result.Value.Description));
    }

    private static async Task<IResult> GetDomain(string domain, ISender sender, CancellationToken ct)
    {
        // This lookup takes no branch, so a ?branch query value on this route has no effect.
        var result = await sender.Send(new GetDomainInfoQuery(domain), ct);
        if (result.IsFailure)
            return result.Error.ToHttpResult();

        var info = result.Value;
        return Results.Ok(new V1DomainSummary(info.Name, info.HasOntology, info.Description));
    }

    private static async Task<IResult> DeleteDomain(
        string domain,
        ISender sender,
        HttpContext context,
        CancellationToken ct,
        [FromQuery] string? branch = null)
    {
        var result = await sender.Send(
            new DeleteDomainCommand(domain, branch, WriteAuthorResolver.ResolveWriteAuthor(context)), ct);
        if (result.IsFailure)
            return result.Error.ToHttpResult();

        var outcome = result.Value;
        // A successful result can still mean nothing was removed; Deleted false marks a delete
        // blocked by dependents, the case the route declares as 409.
        if (outcome.Deleted)
            return Results.NoContent();

        // Delete-blocked: reshape the handler's dependents list into a v1 RFC-9457 Problem.
        var dependents = outcome.Dependents
            .Select(d => new DeleteBlockedDependent(d.Id, d.Name, d.Kind, d.ReferenceType))
            .ToList();
        // Singular or plural follows the dependent count: one dependent gives "referenced by 1
        // domain.", three give "referenced by 3 domains.".
        var detail = $"Cannot delete '{domain}' — it is referenced by {outcome.Dependents.Count} " +
                     $"{(outcome.Dependents.Count == 1 ? "domain" : "domains")}.";
        // The target pairs the requested name with the literal kind "domain", so the Problem
        // describes the route value rather than a handler-resolved name.
        return V1Problems.DeleteBlocked(new DeleteBlockedTarget(domain, "domain"), dependents, detail);
    }
}
