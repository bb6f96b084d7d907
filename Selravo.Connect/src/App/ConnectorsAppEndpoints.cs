/*
 * Maps the connector admin HTTP endpoints onto a caller-supplied route group and returns that
 * group for chaining. Each handler uses ConfigService for stored connector records and settings,
 * PluginService for per-type secret keys, auth-mode paths and schemas, and ConnectorSupervisor or
 * ConnectorWorker for live state, then turns the outcome into an IResult. When authEnabled is
 * true, the read endpoints get the "UiAccess" policy attached at mapping time. The write endpoints
 * instead call RequireAdmin at the start of the handler and return its result before touching
 * config. Every route is excluded from the API description.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Selravo.Connect.Abstractions;
using Selravo.Connect.Activity;
using Selravo.Connect.Plugins;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.App;

/// <summary>Backs the Connect host's <c>/app/connectors</c> admin pages: listing, editing, settings,
/// status, route activity and preview of connector instances. With auth enabled, the read endpoints
/// require UI access and the write endpoints require the administrator role. A known-but-stopped
/// connector simply reports <c>stopped</c> rather than failing.</summary>
public static class ConnectorsAppEndpoints
{
    /// <summary>
    /// authEnabled is captured by every handler closure, so it is fixed for as long as these routes
    /// stay mapped.
    /// </summary>
    public static RouteGroupBuilder MapConnectorEndpoints(this RouteGroupBuilder group, bool authEnabled)
    {
        var list = group.MapGet(
                "/connectors",
                ([FromServices] ConfigService config, [FromServices] ConnectorSupervisor manager) =>
                {
                    // Status is asked of the supervisor with both the id and the stored enabled
                    // flag, and a null AtlasIds becomes an empty list so the page never receives
                    // null there.
                    var all = config.Connectors.Select(c => new
                    {
                        c.Id,
                        c.Alias,
                        c.Name,
                        c.Description,
                        c.Type,
                        c.Enabled,
                        Status = manager.GetInstanceStatus(c.Id, c.Enabled),
                        AtlasIds = c.AtlasIds ?? new List<string>()
                    });
                    return Results.Ok(all);
                })
            .ExcludeFromDescription();
        // The policy is attached only when auth is on; with auth off the route has no
        // authorization requirement.
        if (authEnabled) list.RequireAuthorization("UiAccess"); // /connectors only

        // The instance's stored settings as JSON; the plugin type's secret keys and auth-mode paths
        // are handed to the config service along with it.
        var settingsGet = group.MapGet(
                "/connectors/{id}/settings",
                async (string id, [FromServices] ConfigService config, [FromServices] PluginService plugins, CancellationToken ct) =>
                {
                    // An unknown id gives a null type, which is still passed to the plugin
                    // lookups; a null result from the config service becomes 404.
                    var type = config.FindById(id)?.Type;
                    var settings = await config.GetInstanceSettingsAsJsonAsync(id, ct, plugins.SecretKeysFor(type), plugins.AuthModePathsFor(type));
                    // The settings are already a JSON string, so they are returned as raw text
                    // with a JSON content type instead of being serialized again as a quoted
                    // string.
                    return settings is null ? Results.NotFound() : Results.Text(settings, "application/json");
                })
            .ExcludeFromDescription();
        if (authEnabled) settingsGet.RequireAuthorization("UiAccess"); // /connectors settings only

        var schemaGet = group.MapGet(
                "/connectors/{id}/settings/schema",
                (string id, [FromServices] ConfigService config, [FromServices] PluginService plugins) =>
                {
                    var type = config.FindById(id)?.Type;
                    // A 404 covers both an unknown connector and a known type that has no
                    // registered schema.
                    return type is not null && plugins.Schemas.TryGetValue(type, out var schema)
                        ? Results.Text(schema, "application/json")
                        : Results.NotFound();
                })
            .ExcludeFromDescription();
        if (authEnabled) schemaGet.RequireAuthorization("UiAccess"); // /connectors settings schema only

        // The connector-health page's detailed view (#8828): the live host connection, the instance's
        // Atlases each with its own link status, the plugin identity the host validated, and the
        // datasource descriptors it loaded. A known-but-stopped connector reports `stopped`, not a 404.
        var statusGet = group.MapGet(
                "/connectors/{id}/status",
                (string id, [FromServices] ConfigService config, [FromServices] ConnectorSupervisor manager, [FromServices] ConnectorWorker worker, HttpContext ctx) =>
                {
                    var record = config.FindById(id);
                    if (record is null) return Results.NotFound();
                    // The Plugin block in the response is null when the supervisor has no status
                    // entry with this instance id.
                    var status = manager.GetStatuses().FirstOrDefault(s => s.InstanceId == id);
                    // A record with null or empty AtlasIds is reported against every configured
                    // Atlas; for example, a record with [] in a config holding Atlases a1 and a2
                    // lists both.
                    var atlasIds = record.AtlasIds is { Count: > 0 } ? record.AtlasIds : config.Atlases.Select(a => a.Id).ToList();
                    var hostState = worker.ConnectionState;
                    // GetService returns null when ConnectorAtlasLinks is not registered; each
                    // Atlas's Status is then null instead of the request failing.
                    var links = ctx.RequestServices.GetService<ConnectorAtlasLinks>();
                    var atlases = atlasIds.Select(atlasId =>
                    {
                        // When the id no longer matches a configured Atlas, the name falls back to
                        // the raw id, HubUrl is null, and the raw id is used as the link key.
                        var atlas = config.FindAtlas(atlasId);
                        var key = atlas?.Id ?? atlasId;
                        // HostState is the worker's single connection state, repeated on every
                        // entry; the handshake time, in round-trip "O" format, appears only on the
                        // Atlas whose key equals the worker's PrimaryKey.
                        return new
                        {
                            Id = atlasId,
                            Name = atlas?.Name ?? atlasId,
                            HubUrl = atlas?.HubUrl,
                            HostState = hostState,
                            Status = links?.Status(key),
                            HostLastHandshakeAt = key == worker.PrimaryKey ? worker.LastHandshakeAt?.ToString("O") : null
                        };
                    }).ToList();
                    // Each parameter is reduced to name, type and required, with the count given
                    // alongside so the card need not count them.
                    var datasources = manager.GetInstanceDatasources(id).Select(d => new
                    {
                        d.DatasourceId,
                        d.Alias,
                        d.BindingPaths,
                        d.Templates,
                        ParameterCount = d.Parameters.Count,
                        Parameters = d.Parameters.Select(p => new { p.Name, p.Type, p.Required })
                    }).ToList();
                    // Whether the module offers a connection test and a preview; modules that don't
                    // expose the seams report false, and the card labels them untested.
                    var module = ConnectorProbeSupport.ResolveModule(manager, record.Type);
                    // A null module makes both type tests false, so an unresolved type reports
                    // neither capability.
                    var connectionTestSupported = module is ITestablePlugin<IConnectorPluginContext>;
                    var previewSupported = module is IPreviewablePlugin<IConnectorPluginContext>;
                    // Status is recomputed through GetInstanceStatus, separately from the status
                    // entry used for the Plugin block.
                    return Results.Ok(new
                        {
                            record.Id,
                            record.Alias,
                            record.Name,
                            record.Description,
                            record.Type,
                            record.Enabled,
                            Status = manager.GetInstanceStatus(record.Id, record.Enabled),
                            AtlasIds = record.AtlasIds ?? new List<string>(),
                            Plugin = status is null ? null : new
                            {
                                status.TypeName,
                                status.DirectoryName,
                                status.BindingVersion,
                                status.DescriptorCount,
                            },
                            Atlases = atlases,
                            Datasources = datasources,
                            ConnectionTestSupported = connectionTestSupported,
                            PreviewSupported = previewSupported,
                        });
                })
            .ExcludeFromDescription();
        if (authEnabled) statusGet.RequireAuthorization("UiAccess"); // /connectors status only

        // The connector-health card's per-route activity view (#8829): the recent ingestion activity of
        // one binding path, read from the route activity store with a limit of 100. No path, no answer:
        // the endpoint is path-keyed and ships no "everything" view.
        var activityGet = group.MapGet(
                "/connectors/{id}/routes/activity",
                (string id, [FromQuery] string? path, [FromServices] ConfigService config, [FromServices] RouteActivityStore store) =>
                {
                    // Existence is checked before the path, so an unknown id with no path gets
                    // 404, not 400.
                    if (config.FindById(id) is null) return Results.NotFound();
                    if (string.IsNullOrWhiteSpace(path))
                        return Results.BadRequest(new { error = "path query parameter is required." });
                    // The store is queried by path alone; the id only gates whether the connector
                    // exists.
                    return Results.Ok(store.GetRoute(path, 100));
                })
            .ExcludeFromDescription();
        if (authEnabled) activityGet.RequireAuthorization("UiAccess"); // /connectors activity only

        // The write routes carry no authorization policy; RequireAdmin runs first in each handler,
        // before any config call.
        group.MapPost(
                "/connectors",
                async (AddConnectorRequest body, [FromServices] ConfigService config, [FromServices] PluginService plugins, [FromServices] ConnectorSupervisor manager, HttpContext ctx, CancellationToken ct) =>
                {
                    var pre = RequireAdmin(ctx, authEnabled);
                    if (pre is not null) return pre;
                    // The body may be null, so each field is null-propagated and the config
                    // service decides what is missing; the auth-mode paths come from the requested
                    // type, and the settings node is passed on as a JSON string.
                    var result = await config.AddConnectorAsync(body?.Type, body?.Name, body?.Alias, body?.Description, body?.Settings?.ToJsonString(), body?.Atlases, ct, plugins.AuthModePathsFor(body?.Type));
                    // Checks run in order: a missing type, then an auth-mode refusal whose field
                    // names are prefixed "settings." to point into the nested settings object,
                    // then a null instance, which becomes 409 with the config service's error.
                    if (result.TypeMissing) return PluginTypeRule.RequiredResult();
                    if (result.ModeRefusal is { } modeRefusal) return modeRefusal.ToResult("settings.");
                    var inst = result.Instance;
                    // The Location header points under /app/connectors, and the body has the same
                    // shape as a list entry.
                    return inst is null
                        ? Results.Conflict(new { error = result.Error })
                        : Results.Created(
                            "/app/connectors/" + inst.Id,
                            new
                            {
                                Id = inst.Id,
                                Alias = inst.Alias,
                                inst.Name,
                                inst.Description,
                                Type = inst.Type,
                                inst.Enabled,
                                Status = manager.GetInstanceStatus(inst.Id, inst.Enabled),
                                AtlasIds = inst.AtlasIds ?? new List<string>()
                            });
                })
            .ExcludeFromDescription();

        group.MapDelete(
                "/connectors/{id}",
                async (string id, [FromServices] ConfigService config, HttpContext ctx, CancellationToken ct) =>
                {
                    var pre = RequireAdmin(ctx, authEnabled);
                    if (pre is not null) return pre;
                    // true maps to 204 and false to 404.
                    return await config.RemoveConnectorAsync(id, ct) ? Results.NoContent() : Results.NotFound();
                })
            .ExcludeFromDescription();

        group.MapPut(
                "/connectors/{id}",
                async (string id, UpdateConnectorRecordRequest body, [FromServices] ConfigService config, [FromServices] PluginService plugins, HttpContext ctx, CancellationToken ct) =>
                {
                    var pre = RequireAdmin(ctx, authEnabled);
                    if (pre is not null) return pre;
                    // No retype: see `PluginTypeRule.RefuseChange`.
                    var typeRefusal = PluginTypeRule.RefuseChange(config, id, body.Type);
                    if (typeRefusal is not null) return typeRefusal;
                    // Secret keys and auth-mode paths are looked up by the stored type, not by the
                    // body's, since a type change has already been refused above.
                    var existingType = config.FindById(id)?.Type;
                    // Same moved-identity-provider refusal as the settings endpoint.
                    if (await config.MovedIdentityProviderAsync(id, body.Settings?.ToJsonString(), plugins.AuthModePathsFor(existingType), ct) is { } moved)
                        return SecretUpdate.MovedIdentityProviderResult($"settings.{moved.Field}");
                    // Rename + edit settings together in one call to ConfigService.UpdateConnectorRecordAsync.
                    var result = await config.UpdateConnectorRecordAsync(id, body.Name, body.Alias, body.Description, body.Settings?.ToJsonString(), ct, plugins.SecretKeysFor(existingType), plugins.AuthModePathsFor(existingType));
                    if (result.ModeRefusal is { } modeRefusal) return modeRefusal.ToResult("settings.");
                    // Any outcome not listed is treated as success; the alias is read again after
                    // the write so the response shows the stored value next to the previous one.
                    return result.Outcome switch
                    {
                        ConfigService.UpdateRecordOutcome.NotFound => Results.NotFound(),
                        ConfigService.UpdateRecordOutcome.NameRequired => Results.BadRequest(new { error = "A connector's name cannot be empty." }),
                        ConfigService.UpdateRecordOutcome.BadSettings => Results.BadRequest(new { error = result.Error ?? "The settings payload was not valid JSON. Nothing was written." }),
                        ConfigService.UpdateRecordOutcome.AliasRefused => Results.Conflict(new { error = result.Error }),
                        _ => Results.Ok(new { Id = id, Alias = config.FindById(id)?.Alias, PreviousAlias = result.PreviousAlias, AliasChanged = result.AliasChanged })
                    };
                })
            .ExcludeFromDescription();

        group.MapPatch(
                "/connectors/{id}/enabled",
                async (string id, SetEnabledRequest body, [FromServices] ConfigService config, HttpContext ctx, CancellationToken ct) =>
                {
                    var pre = RequireAdmin(ctx, authEnabled);
                    if (pre is not null) return pre;
                    // true maps to 204 and false to 404.
                    return await config.SetConnectorEnabledAsync(id, body.Enabled, ct) ? Results.NoContent() : Results.NotFound();
                })
            .ExcludeFromDescription();

        group.MapPut(
                "/connectors/{id}/atlases",
                async (string id, SetAtlasesRequest body, [FromServices] ConfigService config, HttpContext ctx, CancellationToken ct) =>
                {
                    var pre = RequireAdmin(ctx, authEnabled);
                    if (pre is not null) return pre;
                    // true maps to 204 and false to 404.
                    return await config.SetConnectorAtlasesAsync(id, body.Atlases, ct) ? Results.NoContent() : Results.NotFound();
                })
            .ExcludeFromDescription();

        group.MapPut(
                "/connectors/{id}/settings",
                async (string id, HttpRequest request, [FromServices] ConfigService config, [FromServices] PluginService plugins, HttpContext ctx, CancellationToken ct) =>
                {
                    var pre = RequireAdmin(ctx, authEnabled);
                    if (pre is not null) return pre;
                    // The body is read raw as the whole settings document, not bound to a type, so
                    // the same string reaches the refusal check, the moved-provider check and the
                    // save.
                    using var reader = new StreamReader(request.Body);
                    var json = await reader.ReadToEndAsync(ct);
                    var existingType = config.FindById(id)?.Type;
                    // Same connection-mode refusal as the create form.
                    if (ConnectionAuthModeFields.RefuseSettingsForRequest(json, plugins.AuthModePathsFor(existingType)) is { } modeRefusal) return modeRefusal.ToResult("");
                    if (await config.MovedIdentityProviderAsync(id, json, plugins.AuthModePathsFor(existingType), ct) is { } moved)
                        return SecretUpdate.MovedIdentityProviderResult($"Settings.{moved.Field}");
                    // Secret keys and auth-mode paths come from the stored type; a false result
                    // from the save becomes 404.
                    return await config.SaveInstanceSettingsAsync(id, json, ct, plugins.SecretKeysFor(existingType), plugins.AuthModePathsFor(existingType))
                        ? Results.NoContent() : Results.NotFound();
                })
            .ExcludeFromDescription();

        // The connector pages' Preview action, run through ConnectorProbeSupport. Admin-gated: a
        // preview can echo settings or trigger outbound calls.
        group.MapPost(
                "/connectors/{id}/preview",
                async (string id, PreviewRequest body, [FromServices] ConfigService config, [FromServices] ConnectorSupervisor manager, [FromServices] ILoggerFactory loggerFactory, HttpContext httpContext) =>
                {
                    var pre = RequireAdmin(httpContext, authEnabled);
                    if (pre is not null) return pre;
                    // RequestAborted is passed on so that a client disconnect cancels the running
                    // preview.
                    return await ConnectorProbeSupport.RunPreviewAsync(id, body.BindingPath, body.Settings, config, manager, loggerFactory, httpContext.RequestAborted);
                })
            .ExcludeFromDescription();
        return group;
    }

    /// <summary>
    /// A null result means the caller may proceed. With auth off it is always null; an
    /// unauthenticated user gets 401, and an authenticated user without the administrator role gets
    /// 403.
    /// </summary>
    internal static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        if (!authEnabled) return null;
        // Comparing with != true treats a null Identity the same as an unauthenticated one.
        if (ctx.User.Identity?.IsAuthenticated != true) return Results.Unauthorized();
        return ctx.User.IsInRole("pulse:administrator") ? null : Results.StatusCode(403);
    }
}
