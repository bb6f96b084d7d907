using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.API.HostSettings;
using Selravo.Historian.Client;
using Selravo.Core.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Selravo.Core.UI.Contracts;

namespace Selravo.Collector.App;

/// <summary>
/// The historian CRUD: an editor for the config Historians section, backed by <see cref="ConfigService"/>.
/// </summary>
public static class HistorianAppEndpoints
{
    public static RouteGroupBuilder MapHistorianEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var list = group.MapGet("/historians", ([FromServices] ConfigService config, HttpContext ctx) =>
            Results.Ok(config.Historians.Select(h => HistorianCatalogMapper.Map(h, ctx.RequestServices.GetService<CollectorHistorianLinks>())))
        ).ExcludeFromDescription();
        // Listing needs only the UiAccess policy, not the administrator role that changes require.
        if (authEnabled) list.RequireAuthorization("UiAccess");

        group.MapPost("/historians", async (
            CreateHistorianRequest body,
            [FromServices] ConfigService config,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            // The admin check comes before validation, so a caller without rights gets 401 or 403
            // rather than a validation error.
            if (RequireAdmin(ctx, authEnabled) is { } denied) return denied;
            var error = config.ValidateHistorianName(body.Name);
            if (error is not null) return Results.BadRequest(new { error });
            var h = await config.AddHistorianAsync(body.Name, ct);
            return Results.Created($"/app/historians/{h.Id}", HistorianCatalogMapper.Map(h, ctx.RequestServices.GetService<CollectorHistorianLinks>()));
        }).ExcludeFromDescription();

        // The update body carries a connection auth mode; unknown modes are refused before the handler runs.
        var update = group.MapPut("/historians/{id}", async (
            string id,
            UpdateHistorianRequest body,
            [FromServices] ConfigService config,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            if (RequireAdmin(ctx, authEnabled) is { } denied) return denied;
            // Passing id lets a historian keep its own name. The port is checked only when the
            // name passes, so a name error is reported first.
            var error = config.ValidateHistorianName(body.Name, id) ?? IdPConfigRequest.PortError(body.Auth?.IdP?.Port);
            if (error is not null) return Results.BadRequest(new { error });
            var existing = config.Historians.FirstOrDefault(h => h.Id == id);
            // A missing auth block passes null, so the update does not replace the stored auth.
            // The mode falls back from the body to the stored mode to Off, which applies
            // when the id matches no historian.
            AuthConfig? updatedAuth = body.Auth is null ? null : new AuthConfig
            {
                Mode = body.Auth.Mode ?? existing?.Auth.Mode ?? ConnectionAuthMode.Off,
                IdP = new IdPConfig
                {
                    Host = body.Auth.IdP?.Host,
                    Port = body.Auth.IdP?.Port,
                    UseTls = body.Auth.IdP?.UseTls,
                },
                ClientId = body.Auth.ClientId,
                ClientSecret = body.Auth.ClientSecret.Apply(existing?.Auth.ClientSecret),
            };
            // Runs before anything is saved, so a refused auth change leaves the stored historian
            // untouched. With no auth block the secret is checked as Keep.
            if (config.HistorianAuthRefusal(id, body.Auth?.ClientSecret ?? SecretUpdate.Keep, updatedAuth) is not null)
                return SecretUpdate.MovedIdentityProviderResult("auth.clientSecret");
            var ok = await config.UpdateHistorianAsync(id, body.Name, body.Description, body.Host, body.Port, body.UseTls, updatedAuth, ct);
            return ok ? Results.NoContent() : Results.NotFound();
        }).ExcludeFromDescription();
        ConnectionAuthModeRequestBody.RefuseUnknownAuthModeIn<UpdateHistorianRequest>(update);

        group.MapDelete("/historians/{id}", async (
            string id,
            [FromServices] ConfigService config,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            if (RequireAdmin(ctx, authEnabled) is { } denied) return denied;
            var ok = await config.RemoveHistorianAsync(id, ct);
            return ok ? Results.NoContent() : Results.NotFound();
        }).ExcludeFromDescription();

        return group;
    }

    /// <summary>
    /// Returns null to let the request proceed. With auth off every caller passes. Otherwise an
    /// anonymous caller gets 401 and a signed-in non-administrator gets 403.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        if (!authEnabled) return null;
        if (ctx.User.Identity?.IsAuthenticated != true) return Results.Unauthorized();
        if (!ctx.User.IsInRole("pulse:administrator")) return Results.StatusCode(StatusCodes.Status403Forbidden);
        return null;
    }
}

/// <summary>Maps a configured <see cref="HistorianConfig"/> to the wire DTO.</summary>
public static class HistorianCatalogMapper
{
    /// <summary>
    /// Status stays null when no CollectorHistorianLinks service is registered.
    /// </summary>
    public static HistorianDto Map(HistorianConfig historian, CollectorHistorianLinks? links) =>
        Map(historian) with { Status = links?.Status(historian.Id) };

    /// <summary>
    /// The client secret is always replaced by the sentinel, so a stored secret never reaches the
    /// client. An unset UseTls is shown as false.
    /// </summary>
    public static HistorianDto Map(HistorianConfig historian) => new(
        Id: historian.Id,
        Name: historian.Name,
        Description: historian.Description,
        Host: historian.Host,
        Port: historian.Port,
        UseTls: historian.UseTls ?? false,
        Auth: new HistorianAuthDto(
            StoredConnectionAuthMode.Shown(historian.Auth.Mode),
            new HistorianIdPDto(historian.Auth.IdP.Host, historian.Auth.IdP.Port, historian.Auth.IdP.UseTls),
            historian.Auth.ClientId,
            ClientSecret: StoredConnectionAuthMode.ConfiguredSentinel));
}

/// <summary>A configured identity provider for a historian connection.</summary>
public sealed record HistorianIdPDto(string? Host, uint? Port, bool? UseTls);

/// <summary>A historian's connection authentication, with the client secret as the admin client may display it.</summary>
public sealed record HistorianAuthDto(ConnectionAuthMode? Mode, HistorianIdPDto IdP, string? ClientId, string? ClientSecret);

/// <summary>One configured historian in the admin catalog, with the live plugin's status when it is composed in.</summary>
public sealed record HistorianDto(string Id, string Name, string? Description, string? Host, uint? Port, bool UseTls, HistorianAuthDto Auth, PluginInstanceStatus? Status = null);

/// <summary>The fields a new historian catalog entry is created with.</summary>
public sealed record CreateHistorianRequest(string Name);
