/*
 * Registers the administration, usage, model-catalog and proxy HTTP routes of the Gage feature on
 * an endpoint route builder. Most handlers build one MediatR query or command from route and body
 * values and send it through ISender. On success they return Ok, Created or NoContent, and on
 * failure the error goes through ToHttpResult. The usage log route reads and pages the log itself,
 * and the two proxy routes hand the raw HttpContext to GageProxyService.
 */
using MediatR;
using Microsoft.AspNetCore.Http.HttpResults;
using Selravo.Pulse.Extensions;

namespace Selravo.Pulse;

public static partial class PulseEndpoints
{
    /// <summary>
    /// Returns the same builder it receives, so a caller can chain further mappings. Each group
    /// call applies its authorization policy and OpenAPI tag to every route added to that group.
    /// </summary>
    public static IEndpointRouteBuilder MapGage(this IEndpointRouteBuilder app)
    {
        // ── Gage Providers ────────────────────────────────────────────────────
        var providers = app.MapGroup("/api/gage/providers")
            .RequireAuthorization("ApiAdministratorAccess")
            .WithTags("Gage Providers");

        // Lists all providers; the handler adds no filtering or paging of its own, so the response
        // is whatever list the query returns.
        providers.MapGet("", async (ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.GetGageProvidersQuery(), ct);
            // The Produces and ProducesProblem calls after each handler only describe responses
            // for OpenAPI. The actual status on failure is whatever ToHttpResult picks for the
            // error.
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        }).Produces<List<Shared.Gage.GageProviderDto>>();

        // The id is bound from the route as a raw string and passed unchanged to the query, so any
        // id format rules are applied past this handler.
        providers.MapGet("/{id}", async (string id, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.GetGageProviderQuery(id), ct);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        }).Produces<Shared.Gage.GageProviderDto>().ProducesProblem(404);

        // Creation answers 201, and the Location header is built from the Id of the returned DTO.
        // For example, a new provider with Id "p1" gets Location /api/gage/providers/p1.
        providers.MapPost("", async (Shared.Gage.GageProviderRequest request, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.AddGageProviderCommand(request), ct);
            return result.IsSuccess
                ? Results.Created($"/api/gage/providers/{result.Value.Id}", result.Value)
                : result.Error.ToHttpResult();
        }).Produces<Shared.Gage.GageProviderDto>(StatusCodes.Status201Created)
          .ProducesProblem(400).ProducesProblem(409);

        // Provider updates go through a separate Update command, which is documented with a 404,
        // so an unknown id is not created here.
        providers.MapPut("/{id}", async (string id, Shared.Gage.GageProviderRequest request, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.UpdateGageProviderCommand(id, request), ct);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        }).Produces<Shared.Gage.GageProviderDto>().ProducesProblem(400).ProducesProblem(404);

        // A successful delete returns 204 with no body, so clients get no copy of the removed
        // provider.
        providers.MapDelete("/{id}", async (string id, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.DeleteGageProviderCommand(id), ct);
            return result.IsSuccess
                ? Results.NoContent()
                : result.Error.ToHttpResult();
        }).Produces(StatusCodes.Status204NoContent).ProducesProblem(404);

        // ── Gage Client Policies ──────────────────────────────────────────────
        var clientPolicies = app.MapGroup("/api/gage/client-policies")
            .RequireAuthorization("ApiAdministratorAccess")
            .WithTags("Gage Client Policies");

        clientPolicies.MapGet("", async (ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.GetGageClientPoliciesQuery(), ct);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        }).Produces<List<Shared.Gage.GagePolicyDto>>();

        clientPolicies.MapGet("/{id}", async (string id, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.GetGageClientPolicyQuery(id), ct);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        }).Produces<Shared.Gage.GagePolicyDto>().ProducesProblem(404);

        // Client policies use an Upsert command for PUT, and only 400 is documented. A PUT to a
        // new id is therefore described as a create rather than a not-found.
        clientPolicies.MapPut("/{id}", async (string id, Shared.Gage.GagePolicyRequest request, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.UpsertGageClientPolicyCommand(id, request), ct);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        }).Produces<Shared.Gage.GagePolicyDto>().ProducesProblem(400);

        clientPolicies.MapDelete("/{id}", async (string id, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.DeleteGageClientPolicyCommand(id), ct);
            return result.IsSuccess
                ? Results.NoContent()
                : result.Error.ToHttpResult();
        }).Produces(StatusCodes.Status204NoContent).ProducesProblem(404);

        // ── Gage User Policies ────────────────────────────────────────────────
        var userPolicies = app.MapGroup("/api/gage/user-policies")
            .RequireAuthorization("ApiAdministratorAccess")
            .WithTags("Gage User Policies");

        userPolicies.MapGet("", async (ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.GetGageUserPoliciesQuery(), ct);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        }).Produces<List<Shared.Gage.GagePolicyDto>>();

        userPolicies.MapGet("/{id}", async (string id, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.GetGageUserPolicyQuery(id), ct);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        }).Produces<Shared.Gage.GagePolicyDto>().ProducesProblem(404);

        // This mirrors the client-policy upsert, but sends the user-policy command.
        userPolicies.MapPut("/{id}", async (string id, Shared.Gage.GagePolicyRequest request, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.UpsertGageUserPolicyCommand(id, request), ct);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        }).Produces<Shared.Gage.GagePolicyDto>().ProducesProblem(400);

        userPolicies.MapDelete("/{id}", async (string id, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.DeleteGageUserPolicyCommand(id), ct);
            return result.IsSuccess
                ? Results.NoContent()
                : result.Error.ToHttpResult();
        }).Produces(StatusCodes.Status204NoContent).ProducesProblem(404);

        // ── Gage Usage Log ────────────────────────────────────────────────────
        app.MapGet("/api/gage/usage", async (
            IPulse pulse,
            string? clientId, string? userId, string? model, DateTime? from, DateTime? to, int? status,
            int? skip, int? take) =>
        {
            // Loads the whole usage log into memory on every request. Filtering and paging happen
            // after that, so the cost grows with the log's size, not with the page size.
            var all = await pulse.GageUsageLog.ReadAllAsync();
            // Null arguments are passed through as-is. How each filter treats a null is decided by
            // GageUsageQuery.Filter.
            var filtered = Selravo.Pulse.Application.Gage.GageUsageQuery.Filter(
                all, clientId, userId, model, from, to, status);
            // Skip defaults to 0 and take to 100. With 250 filtered entries, skip=200 and no take,
            // the page holds 50 entries. Per LINQ rules, a negative skip acts as 0, and a take of
            // zero or less yields an empty page.
            var page = filtered
                .Skip(skip ?? 0)
                .Take(take ?? 100)
                .Select(Selravo.Pulse.Presentation.Mapping.Gage.GageUsageDtoMapper.ToDto)
                .ToList();
            // The total is the count after filtering but before paging. In the example above it is
            // 250, which lets clients work out how many pages there are.
            return Results.Ok(new Shared.Gage.GageUsagePage(page, filtered.Count));
        })
        .RequireAuthorization("ApiAdministratorAccess")
        .Produces<Shared.Gage.GageUsagePage>()
        .WithTags("Gage Usage");

        // Unlike the admin groups above, the model catalog only needs the broader ApiAccess
        // policy.
        app.MapGet("/api/gage/models", async (ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new Selravo.Pulse.Application.Gage.GetGageModelsQuery(), ct);
            return result.IsSuccess
                ? Results.Ok(result.Value)
                : result.Error.ToHttpResult();
        })
        .RequireAuthorization("ApiAccess")
        .Produces<Shared.Gage.GageModelCatalogDto>()
        .WithTags("Gage Models");

        // Always answers 501 and is left out of the OpenAPI description, so the route exists and
        // is authorized but returns no data.
        app.MapGet("/api/gage/me", () => Results.StatusCode(501))
        .RequireAuthorization("ApiAccess")
        .ExcludeFromDescription()
        .WithTags("Gage");

        // ── Gage Proxy ────────────────────────────────────────────────────────
        var proxy = app.MapGroup("/api/gage/proxy")
            .RequireAuthorization("ApiAccess")
            .WithTags("Gage Proxy");

        // The handler returns the service's task directly and binds neither a body nor a
        // CancellationToken. The service receives the whole HttpContext, so it reads the request
        // and writes the response itself.
        proxy.MapPost("/v1/chat/completions", (HttpContext ctx, Selravo.Pulse.Services.Gage.GageProxyService service) =>
            service.ProxyAsync(ctx))
            .Produces(200);

        // This uses the same service method as the chat-completions route. Anything that differs
        // between the two routes must be decided inside ProxyAsync from the HttpContext.
        proxy.MapPost("/v1/messages", (HttpContext ctx, Selravo.Pulse.Services.Gage.GageProxyService service) =>
            service.ProxyAsync(ctx))
            .Produces(200);

        return app;
    }
}
