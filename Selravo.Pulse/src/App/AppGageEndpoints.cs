/*
 * Maps HTTP routes, under a caller-supplied route group, for managing gateway providers and client
 * and user policies, for filtering the usage log, and for a signed-in user's own view. Each
 * handler either sends a MediatR query or command through ISender or reads the IPulse store
 * directly, then turns the Result into an HTTP response. After every successful provider read or
 * write, the handler fetches the tenant's effective default model handle, and DefaultOn decides
 * whether that handle points at this provider. Responses report only a HasApiKey flag and never
 * the key. Every route except /gage/me requires the UiAdministratorAccess policy, and all are
 * excluded from the API description.
 */
using System.Linq;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Selravo.Core.API.Auth;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Application.Gage;
using Selravo.Pulse.Domain;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.App;

/// <summary>
/// The logged-in app's gateway configuration (#119) — the read and edit surface for
/// providers, models, keys, and policies, gated to the application-owner administrator
/// role. Separate from the admin console's <c>/admin/gage/*</c>; this deliberately
/// surfaces no credit/ticket vocabulary.
/// </summary>
public static class AppGageEndpoints
{
    /// <summary>
    /// Entity name passed to Error.EntityInvalidOperation when set-key is called with a blank key.
    /// </summary>
    private const string Entity = "GageProvider";

    /// <summary>
    /// Maps the app Gage configuration routes under the given group — typically the
    /// <c>MapAppPortalRoutes</c> group already carrying the app base path.
    /// </summary>
    public static IEndpointRouteBuilder MapAppGage(this IEndpointRouteBuilder group)
    {
        // The app Gage configuration — providers, models, keys, and policies — is
        // gated to the application-owner administrator role, the portal's
        // `UiAdministratorAccess` policy. Separate from the admin console's
        // `/admin/gage/*` API; this deliberately surfaces no credit/ticket vocabulary.
        group.MapGet("/gage/providers", async ([FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            // Any failure of the list query becomes a 500 whose title is the error message, not an
            // error-type mapping.
            var result = await sender.Send(new GetGageProvidersQuery(), cancellationToken);
            if (result.IsFailure) return Results.Problem(title: result.Error.Message, statusCode: 500);

            // Fetched once per request and shared by every row, so each provider is compared
            // against the same handle.
            var effectiveDefault = await EffectiveDefaultAsync(sender, cancellationToken);
            var rows = result.Value.Select(dto =>
            {
                // Only the provider the default handle names gets a non-null model id. Every other
                // row gets (null, false).
                var (defaultLogicalModelId, providerDefaultOn) = DefaultOn(dto, effectiveDefault);
                return new GageProviderCatalogRow(dto.Id, dto.DisplayName, dto.Wire, dto.Endpoint,
                    dto.Enabled, dto.Models.Count, defaultLogicalModelId, providerDefaultOn);
            }).ToList();
            // The catalog rows carry a model count instead of the model list, which only the
            // detail route returns.
            return Results.Ok(rows);
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        group.MapGet("/gage/providers/{id}", async (string id, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            // Unlike the list route, NotFound is told apart here: a missing id gives 404, and any
            // other failure gives 500.
            var result = await sender.Send(new GetGageProviderQuery(id), cancellationToken);
            if (result.IsFailure)
                return result.Error.ErrorCode == ErrorType.NotFound ? Results.NotFound() : Results.Problem(title: result.Error.Message, statusCode: 500);

            var effectiveDefault = await EffectiveDefaultAsync(sender, cancellationToken);
            return Results.Ok(ToDetail(result.Value, effectiveDefault));
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        // Create a provider. `apiKey` is write-only: plaintext in, never echoed back.
        group.MapPost("/gage/providers",
            async ([FromBody] GageProviderInputDto request, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            // The id comes from the request body on create. A missing key is sent on as an empty
            // string.
            var providerRequest = ToProviderRequest(request, request.Id, request.ApiKey ?? "");
            var result = await sender.Send(new AddGageProviderCommand(providerRequest), cancellationToken);
            if (result.IsFailure) return result.Error.ToHttpResult();

            var effectiveDefault = await EffectiveDefaultAsync(sender, cancellationToken);
            // The Location header is built from a fixed "/app" prefix and the id of the saved
            // provider, not from the group's base path.
            return Results.Created($"/app/gage/providers/{result.Value.Id}", ToDetail(result.Value, effectiveDefault));
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        // Edit a provider's name/wire/endpoint/models/policy, keeping its existing key.
        group.MapPut("/gage/providers/{id}",
            async (string id, [FromBody] GageProviderInputDto request, [FromServices] ISender sender, [FromServices] IPulse pulse,
                CancellationToken cancellationToken) =>
        {
            // Read straight from the store rather than through a query, because the stored key is
            // needed to fill a blank ApiKey. A missing provider returns 404 before any command is
            // sent.
            var existing = await pulse.GageProviders.GetAsync(id);
            if (existing is null) return Results.NotFound();

            // Blank ApiKey means "keep the existing key".
            var apiKey = string.IsNullOrEmpty(request.ApiKey) ? existing.ApiKey : request.ApiKey;
            // The route id is used, and any Id in the body is ignored.
            var providerRequest = ToProviderRequest(request, id, apiKey!);
            // The update command gets the full provider, so models and settings in the body
            // replace the stored ones.
            var result = await sender.Send(new UpdateGageProviderCommand(id, providerRequest), cancellationToken);
            if (result.IsFailure) return result.Error.ToHttpResult();

            var effectiveDefault = await EffectiveDefaultAsync(sender, cancellationToken);
            return Results.Ok(ToDetail(result.Value, effectiveDefault));
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        // Delete a provider.
        group.MapDelete("/gage/providers/{id}", async (string id, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            // Success returns an empty 200. Failures go through ToHttpResult, as in the other
            // write routes.
            var result = await sender.Send(new DeleteGageProviderCommand(id), cancellationToken);
            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        // Rotate a provider's API key. Plaintext in, never echoed back.
        group.MapPost("/gage/providers/{id}/set-key",
            async (string id, [FromBody] SetGageProviderKeyRequest request, [FromServices] ISender sender, [FromServices] IPulse pulse,
                CancellationToken cancellationToken) =>
        {
            // Checked before the lookup, so a blank key gives 400 even when the id does not exist.
            if (string.IsNullOrWhiteSpace(request.ApiKey))
                return Results.BadRequest(Error.EntityInvalidOperation(Entity, "A new API key is required."));

            var existing = await pulse.GageProviders.GetAsync(id);
            if (existing is null) return Results.NotFound();

            // No add/update verb for just the key, so re-save the provider with the new key.
            var providerRequest = new GageProviderRequest(id, existing.DisplayName, existing.Wire, existing.Endpoint,
                existing.UpstreamPath, request.ApiKey, existing.Enabled,
                existing.Models.Select(m => new LogicalModelRequest(m.Id, m.DisplayName, m.RealModelId,
                    m.FallbackEnabled, m.Enabled, m.IsDefault)).ToList());
            // Every stored field is copied unchanged except ApiKey, so this update changes only
            // the key.
            var result = await sender.Send(new UpdateGageProviderCommand(id, providerRequest), cancellationToken);
            if (result.IsFailure) return result.Error.ToHttpResult();

            var effectiveDefault = await EffectiveDefaultAsync(sender, cancellationToken);
            return Results.Ok(ToDetail(result.Value, effectiveDefault));
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        // Client-policy and user-policy CRUD (#115).
        group.MapGet("/gage/client-policies", async ([FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            // Policy lists are returned as the query produced them. A failure becomes 500.
            var result = await sender.Send(new GetGageClientPoliciesQuery(), cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : Results.Problem(title: result.Error.Message, statusCode: 500);
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        group.MapGet("/gage/user-policies", async ([FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new GetGageUserPoliciesQuery(), cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : Results.Problem(title: result.Error.Message, statusCode: 500);
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        group.MapPut("/gage/client-policies/{id}", async (string id, [FromBody] GagePolicyRequest request,
            [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            // Upsert by the route id: the command decides between create and replace.
            var result = await sender.Send(new UpsertGageClientPolicyCommand(id, request), cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        group.MapPut("/gage/user-policies/{id}", async (string id, [FromBody] GagePolicyRequest request,
            [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new UpsertGageUserPolicyCommand(id, request), cancellationToken);
            return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        group.MapDelete("/gage/client-policies/{id}", async (string id, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            // The delete commands' errors are mapped by ToHttpResult, so a missing policy gets
            // whatever status that mapping chooses.
            var result = await sender.Send(new DeleteGageClientPolicyCommand(id), cancellationToken);
            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        group.MapDelete("/gage/user-policies/{id}", async (string id, [FromServices] ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new DeleteGageUserPolicyCommand(id), cancellationToken);
            return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        // Usage log reader + filter endpoint (#123).
        group.MapGet("/gage/usage", async (
            [FromServices] IPulse pulse,
            string? clientId, string? userId, string? model,
            DateTime? from, DateTime? to, int? status,
            int? skip, int? take) =>
        {
            // The whole log is read into memory and then filtered. Filters left null are passed
            // through to GageUsageQuery.Filter.
            var raw = await pulse.GageUsageLog.ReadAllAsync();
            var filtered = GageUsageQuery.Filter(raw, clientId, userId, model, from, to, status);
            // Paging defaults to skip 0 and take 100 when the query string leaves them out.
            return Results.Ok(GageUsageViewMapper.Map(filtered, skip ?? 0, take ?? 100));
        }).ExcludeFromDescription().RequireAuthorization("UiAdministratorAccess");

        // Signed-in user's own Gage view.
        group.MapGet("/gage/me", async (HttpContext ctx, [FromServices] IPulse pulse) =>
        {
            // This route needs only UiAccess, so the caller's identity from the claims scopes the
            // data instead of the admin role. No resolvable id gives 401.
            var userId = ResolveCallerId(ctx);
            if (string.IsNullOrEmpty(userId)) return Results.Unauthorized();
            // The clock is read here and passed down, so ReadMyGageAsync itself reads no clock.
            var view = await ReadMyGageAsync(pulse, userId, DateTime.UtcNow);
            return Results.Ok(view);
        }).ExcludeFromDescription().RequireAuthorization("UiAccess");

        return group;
    }

    /// <summary>
    /// Delegates to MeMapper.ResolveUserId so this route resolves the caller the same way as the
    /// other "me" routes.
    /// </summary>
    private static string? ResolveCallerId(HttpContext ctx)
    {
        return MeMapper.ResolveUserId(ctx.User);
    }

    /// <summary>
    /// Combines the shared default user policy with the caller's own policy, and pairs the result
    /// with the caller's usage-log entries.
    /// </summary>
    internal static async Task<GageMeView> ReadMyGageAsync(
        IPulse pulse, string userId, DateTime nowUtc)
    {
        // When no "[default]" policy is stored, an empty policy with that id stands in, so the
        // resolver always gets a non-null default.
        var defaultPolicy = await pulse.GageUserPolicies.GetAsync("[default]")
                            ?? new GageUserPolicy { Id = "[default]" };
        // This may be null for users with no policy of their own.
        var userPolicy = await pulse.GageUserPolicies.GetAsync(userId);

        var policy = GagePolicyResolver.Resolve(defaultPolicy, userPolicy);
        var all = await pulse.GageUsageLog.ReadAllAsync();
        // Only the user filter is applied, so every client, model, time and status for this user
        // is included.
        var mine = GageUsageQuery.Filter(all, clientId: null, userId: userId, model: null, from: null, to: null, status: null);
        return GageMeViewMapper.Map(userId, policy, mine, nowUtc);
    }

    /// <summary>
    /// A null Models list becomes an empty list, and each row is copied field-for-field into a
    /// LogicalModelRequest.
    /// </summary>
    private static GageProviderRequest ToProviderRequest(GageProviderInputDto input, string id, string apiKey) =>
        new(id, input.DisplayName, input.Wire, input.Endpoint, input.UpstreamPath, apiKey, input.Enabled,
            (input.Models ?? Array.Empty<GageLogicalModelInputRow>()).Select(m => new LogicalModelRequest(m.Id,
                m.DisplayName, m.RealModelId, m.FallbackEnabled, m.Enabled, m.IsDefault)).ToList());

    /// <summary>
    /// Returns HasApiKey rather than the key itself. The default fields come from DefaultOn against
    /// the supplied effective default.
    /// </summary>
    private static GageProviderDetailDto ToDetail(GageProviderDto dto, string? effectiveDefault)
    {
        var (defaultLogicalModelId, defaultOn) = DefaultOn(dto, effectiveDefault);
        return new GageProviderDetailDto(dto.Id, dto.DisplayName, dto.Wire, dto.Endpoint, dto.UpstreamPath, dto.Enabled, dto.HasApiKey,
            dto.Models.Select(m => new GageLogicalModelRow(m.Id, m.DisplayName, m.RealModelId, m.FallbackEnabled,
                m.Enabled, m.IsDefault)).ToList(), dto.CreatedAt, dto.UpdatedAt, defaultLogicalModelId, defaultOn);
    }

    /// <summary>The tenant's effective default handle, or <c>null</c> when unset.</summary>
    private static async Task<string?> EffectiveDefaultAsync(ISender sender, CancellationToken cancellationToken)
    {
        // A failed catalog query yields null, so provider responses then show no default instead
        // of the whole request failing.
        var catalog = await sender.Send(new GetGageModelsQuery(), cancellationToken);
        return catalog is { IsSuccess: true } ? catalog.Value.Default : null;
    }

    /// <summary>
    /// Which logical model (if any) carries this provider's model↔Gage link.
    /// </summary>
    private static (string? DefaultLogicalModelId, bool ProviderDefaultOn) DefaultOn(
        GageProviderDto dto, string? effectiveDefault)
    {
        // Returns (null, false) in three cases: no default is set, the handle does not parse, or
        // the handle names another provider. The id comparison is ordinal and case-sensitive.
        if (effectiveDefault is null
            || !Selravo.Pulse.Domain.Gage.GageModelHandle.TryParse(effectiveDefault, out var handle)
            || !string.Equals(handle.ProviderId, dto.Id, StringComparison.Ordinal))
            return (null, false);

        // The logical model is looked up by ordinal id among this provider's models.
        var carrier = dto.Models.FirstOrDefault(m =>
            string.Equals(m.Id, handle.LogicalModelId, StringComparison.Ordinal));
        // The id is returned even when no model carries it. For example, if the handle parses to
        // provider "p1" with model "m2", provider p1 gets ("m2", true) only when m2 exists and its
        // IsDefault is set. Otherwise it gets ("m2", false).
        return (handle.LogicalModelId, carrier?.IsDefault ?? false);
    }
}
