/*
 * Exposes PUT, GET and DELETE on one "/world" route under a branch-and-domain prefix, and each one
 * sends a MediatR request and turns its result into an HTTP response. Every handler first replaces
 * the bound branch with the value RouteSegmentDecoder returns. It then sends a compile command, a
 * status query or an unload command through ISender, passing along the request's cancellation
 * token. On success PUT and GET return 200 with the result value and DELETE returns 204; failures
 * go through ToHttpResult.
 */
using MediatR;
using Microsoft.AspNetCore.Http.HttpResults;
using Selravo.Atlas.Application.V2.Domains.Compilation;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.API.Endpoints;

/// <summary>
/// Version-1 routes for triggering and inspecting a domain's compiled
/// World. The World (ontology + instance maps + gateway DTOs) is what
/// the gateway serves I3X reads from, so it must be built ahead of time
/// — these endpoints drive that build.
/// </summary>
public static class V1DomainWorldEndpoints
{
    /// <summary>
    /// The configuration is used only to pass to RequireAtlasApiAuth, so the auth requirement
    /// covers every route in the group.
    /// </summary>
    public static void MapV1DomainWorldEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        // Each handler's domain and branch arguments bind by name to the placeholders in this
        // prefix.
        var group = app.MapGroup("/api/v1/branches/{branch}/domains/{domain}")
            .WithGroupName("v1")
            .RequireAtlasApiAuth(configuration);

        group.MapPut("/world",
            async (string domain, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
            {
                // The branch is read again through RouteSegmentDecoder from the HttpContext, and
                // the command gets that value instead of the bound string; GET and DELETE repeat
                // this step.
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                var result = await sender.Send(new CompileDomainCommand(domain, branch, false), ct);
                // The build report is the 200 body, matching the CompileResult type declared in
                // Produces.
                return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
            })
            .WithName("V1BuildWorld")
            .Produces<Infrastructure.Compilation.CompileResult>()
            .ProducesProblem(404)
            .ProducesProblem(422)
            .WithSummary("Build (or rebuild) the compiled World for a domain (idempotent)")
            .WithDescription(
                "Compiles the domain's ontology and instance maps into a cached World. " +
                "Idempotent: each call triggers a full recompile and replaces any previously " +
                "cached World. Returns the build report on success.")
            .WithTags("Domain / World");

        group.MapGet("/world",
            async (string domain, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
            {
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                // This sends only a status query, so no compile command is sent and no rebuild
                // starts here.
                var result = await sender.Send(new GetWorldStatusQuery(domain, branch), ct);
                return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
            })
            .WithName("V1GetWorldStatus")
            .Produces<WorldStatus>()
            .ProducesProblem(404)
            .WithSummary("Get the current World compile status without forcing a recompile")
            .WithDescription(
                "Returns the cached World statistics for the given (branch, domain) pair. " +
                "Returns 404 if the domain has not been compiled yet. Does NOT trigger a " +
                "recompile — use PUT .../world for that.")
            .WithTags("Domain / World");

        group.MapDelete("/world",
            async (string domain, string branch, HttpContext context, ISender sender, CancellationToken ct) =>
            {
                branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
                // The write author is taken from the request context and carried in the command,
                // so the unload is linked to the caller.
                var result = await sender.Send(
                    new UnloadDomainCommand(domain, branch, WriteAuthorResolver.ResolveWriteAuthor(context)),
                    ct);
                // Success returns no body, and errors, such as the declared 404, are mapped by
                // ToHttpResult.
                return result.IsSuccess ? Results.NoContent() : result.Error.ToHttpResult();
            })
            .WithName("V1UnloadWorld")
            .Produces(204)
            .ProducesProblem(404)
            .WithSummary("Unload the compiled World for a domain (idempotent)")
            .WithDescription(
                "Evicts the domain's compiled World from memory and removes the durable compile " +
                "record, so it does not return on restart, and its instances stop counting " +
                "toward the licensed Instances entitlement. Idempotent: always 204, whether or " +
                "not a World was cached. The domain's ontology, instance maps and imports are " +
                "untouched — PUT .../world recompiles it.")
            .WithTags("Domain / World");
    }
}
