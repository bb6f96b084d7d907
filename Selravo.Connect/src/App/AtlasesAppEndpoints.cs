using Microsoft.AspNetCore.Mvc;

namespace Selravo.Connect.App;

/// <summary>
/// Backs the Connect host's <c>/app/atlases</c> pages: the Atlas targets this host links to,
/// with their link status, and their create, edit and delete. With auth enabled, the list requires
/// UI access and the writes require the administrator role.
/// </summary>
public static class AtlasesAppEndpoints
{
    public static RouteGroupBuilder MapAtlasEndpoints(this RouteGroupBuilder group, bool authEnabled)
    {
        var list = group.MapGet(
                "/atlases",
                (IServiceProvider services, [FromServices] ConfigService config) =>
                    Results.Ok(config.Atlases.Select(a => Map(a, services)).ToList()))
            .ExcludeFromDescription();
        // The list requires UI access only when auth is enabled. The writes check the admin role
        // inside each handler.
        if (authEnabled) list.RequireAuthorization("UiAccess");

        group.MapPost(
                "/atlases",
                async (CreateAtlasRequest body, IServiceProvider services, [FromServices] ConfigService config, HttpContext ctx, CancellationToken ct) =>
                {
                    // RequireAdmin returns the response to send when the caller may not write, or
                    // null to proceed. It runs before validation, so a refused caller gets no
                    // validation feedback.
                    var pre = ConnectorsAppEndpoints.RequireAdmin(ctx, authEnabled);
                    if (pre is not null) return pre;
                    // A bad name is answered with 400, while a refused alias is answered with 409
                    // Conflict.
                    if (config.ValidateAtlasName(body.Name) is { } nameError)
                        return Results.BadRequest(new { error = nameError });
                    if (config.ValidateAtlasAlias(body.Alias) is { } aliasError)
                        return Results.Conflict(new { error = aliasError });
                    var atlas = await config.AddAtlasAsync(body.Name, body.Alias, ct);
                    return Results.Ok(Map(atlas, services));
                })
            .ExcludeFromDescription();

        group.MapPut(
                "/atlases/{id}",
                async (string id, UpdateAtlasRequest body, IServiceProvider services, [FromServices] ConfigService config, HttpContext ctx, CancellationToken ct) =>
                {
                    var pre = ConnectorsAppEndpoints.RequireAdmin(ctx, authEnabled);
                    if (pre is not null) return pre;
                    if (config.ValidateAtlasName(body.Name, id) is { } nameError)
                        return Results.BadRequest(new { error = nameError });
                    if (config.ValidateAtlasAlias(body.Alias, id) is { } aliasError)
                        return Results.Conflict(new { error = aliasError });
                    var auth = body.Auth?.ToEdit();
                    // The refusal is returned with the field auth.clientSecret so the page can
                    // point at that input.
                    if (config.AtlasAuthRefusal(id, auth) is { } moved)
                        return Results.BadRequest(new { error = moved, field = "auth.clientSecret" });
                    if (!await config.UpdateAtlasAsync(id, body.Name, body.Alias, body.Description,
                            body.Host, body.Port, body.UseTls, body.ReconnectDelaySeconds, auth, ct))
                        return Results.NotFound();
                    // The atlas is read again after the update so the response reflects the stored
                    // record.
                    return Results.Ok(Map(config.FindAtlas(id), services));
                })
            .ExcludeFromDescription();

        group.MapDelete(
                "/atlases/{id}",
                async (string id, [FromServices] ConfigService config, HttpContext ctx, CancellationToken ct) =>
                {
                    var pre = ConnectorsAppEndpoints.RequireAdmin(ctx, authEnabled);
                    if (pre is not null) return pre;
                    return await config.RemoveAtlasAsync(id, ct) ? Results.NoContent() : Results.NotFound();
                })
            .ExcludeFromDescription();

        return group;
    }

    /// <summary>
    /// One Atlas target as the pages show it: its record, its link status, and its authentication
    /// with the client secret reduced to whether one is stored.
    /// </summary>
    public static object Map(AtlasConfig atlas, IServiceProvider services)
    {
        var links = services.GetService<ConnectorAtlasLinks>();
        return new
        {
            atlas.Id,
            atlas.Name,
            atlas.Alias,
            atlas.Description,
            atlas.Host,
            atlas.Port,
            atlas.UseTls,
            atlas.HubUrl,
            atlas.ReconnectDelaySeconds,
            Auth = atlas.Auth is null ? null : new
            {
                atlas.Auth.Mode,
                atlas.Auth.ClientId,
                ClientSecretSet = !string.IsNullOrEmpty(atlas.Auth.ClientSecret),
                IdP = atlas.Auth.IdP is null ? null : new { atlas.Auth.IdP.Host, atlas.Auth.IdP.Port, atlas.Auth.IdP.UseTls },
            },
            Status = links?.Status(atlas.Id),
        };
    }
}
