using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Application.V2.Domains.Compilation;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Presentation.API.Extensions;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Domain *world* endpoints — the compiled substrate of a domain and its
/// load / status / unload lifecycle.
///
/// <para>
/// The world is scoped to the branch a domain's substrate was compiled for
/// (there is no aggregate). These endpoints require a branch
/// (<c>{branch}</c>) and a domain (<c>{domain}</c>).
/// Mapped at
/// <c>/app/branches/{branch}/domains/{domain}/world</c>.
/// </para>
/// </summary>
public static class AppDomainWorldEndpoints
{
    /// <summary>Add the domain world endpoints to a route group.</summary>
    public static RouteGroupBuilder MapDomainWorldEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // PUT compiles the domain's world for this branch; both route values come from the group
        // template, so every compile is scoped to one branch and one domain.
        var compile = group.MapPut("/world", async (
            string domain,
            string branch,
            HttpContext context,
            [FromServices] ISender sender,
            CancellationToken ct) =>
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            var result = await sender.Send(new CompileDomainCommand(domain, branch), ct);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        }).ExcludeFromDescription();
        // Authorization is attached only when auth is enabled, so with auth off every world
        // endpoint is open. The same gate repeats on each endpoint below.
        if (authEnabled)
            compile.RequireAuthorization("UiAccess");

        var world = group.MapGet("/world", GetWorldStatus).ExcludeFromDescription();
        if (authEnabled)
            world.RequireAuthorization("UiAccess");

        var unload = group.MapDelete("/world", async (
            string domain,
            string branch,
            HttpContext context,
            [FromServices] ISender sender,
            CancellationToken ct) =>
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            // Unload records who asked, resolved from the request context, whereas compile passes
            // no author.
            var result = await sender.Send(new UnloadDomainCommand(domain, branch, WriteAuthorResolver.ResolveWriteAuthor(context)), ct);
            // A successful unload returns 204 with no body; failures map through the same
            // error-to-HTTP translation as compile.
            return result.IsSuccess
                ? Results.NoContent()
                : result.Error.ToHttpResult();
        }).ExcludeFromDescription();
        if (authEnabled)
            unload.RequireAuthorization("UiAccess");

        // "Who / what is reading this world" — the per-(branch, domain) count
        // of projections and connector subscriptions behind the world's
        // consumer indicator.
        var consumers = group.MapGet("/world/consumers", (
            string domain,
            string branch,
            HttpContext context,
            [FromServices] IWorldConsumerCounts counts) =>
        {
            branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
            // The count is read synchronously from the in-process counter service rather than
            // through the mediator, so it reflects consumers at the moment of the call.
            var c = counts.For(branch, domain);
            // The counter's fields are copied into the DTO one by one, so adding a field to the
            // counter does not change the response shape.
            return Results.Ok(new WorldConsumersDto(c.Projections, c.ConnectorSubscriptions, c.Total));
        }).ExcludeFromDescription();
        if (authEnabled)
            consumers.RequireAuthorization("UiAccess");

        return group;
    }

    /// <summary>
    /// Domain world status for the given domain, scoped to the resolved branch.
    /// </summary>
    private static async Task<IResult> GetWorldStatus(
        string domain,
        string branch,
        HttpContext context,
        [FromServices] ISender sender,
        CancellationToken ct)
    {
        branch = RouteSegmentDecoder.DecodeRouteValue(context, "branch", branch);
        var result = await sender.Send(new GetWorldStatusQuery(domain, branch), ct);
        return result.IsSuccess
            ? Results.Ok(result.Value)
            : result.Error.ToHttpResult();
    }

    /// <summary>Map the domain world endpoints under the branch/domain route group.</summary>
    public static IEndpointRouteBuilder MapAppDomainWorldEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // The auth flag is read once at mapping time; a configuration change after startup does
        // not alter which endpoints require authorization.
        var authEnabled = configuration.IsAuthEnabled();
        MapDomainWorldEndpoints(app.MapGroup("/app/branches/{branch}/domains/{domain}"), authEnabled);
        return app;
    }
}

/// <summary>
/// The live, per-domain consumer count — how many projection subscriptions and
/// connector subscriptions are reading one domain's world right now.
/// </summary>
public sealed record WorldConsumersDto(int Projections, int ConnectorSubscriptions, int Total);
