/*
 * Exposes collector instances over HTTP so a UI can list, create, edit, switch on and off, and
 * delete them, manage their settings blobs and schemas, and watch live throughput and preview
 * buffers. Stored configuration comes from ConfigService, plugin capabilities (valid types, test
 * and reset support, secret keys, schemas) from PluginService, and live runtime state from
 * CollectorSupervisor. Write routes call RequireAdmin inside the handler, while read routes get
 * the "UiAccess" policy attached only when authEnabled is true. Every route is hidden from the API
 * description.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Selravo.Core.Configuration;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector.App;

/// <summary>
/// Endpoint registrations for collector CRUD operations.
/// </summary>
public static class CollectorsAppEndpoints
{
    /// <summary>
    /// Extends the caller's route group and returns that same group. The single authEnabled flag
    /// controls both the policies attached to read routes and the admin check in write handlers, so
    /// the two stay in step.
    /// </summary>
    public static RouteGroupBuilder MapCollectorsAppEndpoints(this RouteGroupBuilder group, bool authEnabled)
    {
        // Merges each stored config with whatever live state the supervisor holds for the same Id.
        // A config with no running instance still appears, with null live fields.
        RouteHandlerBuilder list = group.MapGet("/collectors", ([FromServices] ConfigService config, [FromServices] PluginService plugins, [FromServices] CollectorSupervisor manager) =>
        {
            // The runtime map is read once here and then reused for every config in the projection
            // below.
            IReadOnlyDictionary<string, PluginInstanceRuntime>? runtime = manager?.Runtime;
            var configs = config.Configs.Select(c =>
            {
                // Linear search per config, so listing n configs against m instances costs n×m
                // comparisons.
                CollectorInstance? inst = manager?.Instances.FirstOrDefault(i => i.Id == c.Id);
                // When the runtime map has no entry for this Id, live is null, and ToStatus
                // decides the status from the stored Active flag alone.
                PluginInstanceRuntime? live = runtime != null && runtime.TryGetValue(c.Id, out PluginInstanceRuntime r) ? r : null;
                return new
                {
                    c.Id,
                    c.Name,
                    c.Description,
                    c.Type,
                    c.Active,
                    canTestConnection = plugins.SupportsTest(c.Type),
                    status = PluginStatusMapper.ToStatus(live, c.Active),
                    tagCount = inst?.TagCount,
                    startedAt = inst?.StartedAt,
                    bufferCount = inst?.BufferCount,
                    historians = c.Historians ?? new List<HistorianLink>()
                };
            });
            // Select is lazy, so the projection, including the supervisor lookups, runs when the
            // response is serialised rather than at this line.
            return Results.Ok(configs);
        }).ExcludeFromDescription();
        // With authentication off, this read route has no policy and is open.
        if (authEnabled)
            list.RequireAuthorization("UiAccess");

        // POST /collectors — create a new collector.
        group.MapPost("/collectors", async (
            [FromBody] AddCollectorRequest body,
            [FromServices] ConfigService config,
            [FromServices] PluginService plugins,
            [FromServices] CollectorSupervisor? manager,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            // The admin check comes before any validation, so an unauthorised caller gets 401 or
            // 403 and never learns whether the plugin type was valid.
            IResult? denied = RequireAdmin(ctx, authEnabled);
            if (denied != null) return denied;

            // Missing, empty, or not a loaded plugin type.
            IResult? refused = PluginTypeRule.RefuseCreate(plugins, body?.Type);
            // A non-null result ends the request before anything is written. Past this point the
            // handler reads body.Type and body.Name directly, without null checks.
            if (refused != null) return refused;

            CollectorInstanceConfig? instance = await config.AddCollectorAsync(body.Type, body.Name, body.Description, body.Historians, ct);
            if (instance == null)
                return Results.Conflict(new { error = $"A collector named '{body.Name?.Trim()}' already exists." });

            // The optional Settings node is serialised to a JSON string, or null when absent, and
            // handed to SeedAsync together with the newly stored instance.
            await NewCollectorSettings.SeedAsync(config, plugins, instance, body.Settings?.ToJsonString(), ct);

            // If the supervisor holds no instance with the new Id yet, tagCount, startedAt and
            // bufferCount are null in the response.
            CollectorInstance? live = manager?.Instances.FirstOrDefault(i => i.Id == instance.Id);
            // The response has the same shape as one entry of the list route, so the UI can add it
            // to its list directly.
            return Results.Ok(new
            {
                instance.Id,
                instance.Name,
                instance.Description,
                instance.Type,
                instance.Active,
                status = PluginStatusMapper.ToStatus(manager?.Runtime.GetValueOrDefault(instance.Id), instance.Active),
                canTestConnection = plugins.SupportsTest(instance.Type),
                tagCount = live?.TagCount,
                startedAt = live?.StartedAt,
                bufferCount = live?.BufferCount,
                historians = instance.Historians ?? new List<HistorianLink>()
            });
        }).ExcludeFromDescription();

        // DELETE /collectors/{id} — delete a collector.
        group.MapDelete("/collectors/{id}", async (string id, [FromServices] ConfigService config, HttpContext ctx, CancellationToken ct) =>
        {
            // Returns 204 when RemoveCollectorAsync reports a removal, and 404 when it does not.
            IResult? denied = RequireAdmin(ctx, authEnabled);
            if (denied != null) return denied;
            bool removed = await config.RemoveCollectorAsync(id, ct);
            return removed ? Results.NoContent() : Results.NotFound();
        }).ExcludeFromDescription();

        // PUT /collectors/{id} — update a collector's record: name, description, and the
        // settings object. `settings` is opaque.
        group.MapPut("/collectors/{id}", async (
            string id,
            [FromBody] UpdateCollectorRecordRequest body,
            [FromServices] ConfigService config,
            [FromServices] PluginService plugins,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            IResult? denied = RequireAdmin(ctx, authEnabled);
            if (denied != null) return denied;

            // Carries `type` too, so a change of plugin type is checked here.
            IResult? refused = PluginTypeRule.RefuseChange(config, id, body.Type);
            // A refusal stops the request before the update. The update call that follows looks up
            // secret keys by the collector's currently stored type via FindById; for an unknown id
            // that type is null.
            if (refused != null) return refused;

            // Serialise to a string for the service. Null stays null.
            ConfigService.UpdateRecordOutcome outcome = await config.UpdateCollectorRecordAsync(
                id, body.Name, body.Description, body.Settings?.ToJsonString(), ct,
                plugins.SecretKeysFor(config.FindById(id)?.Type));

            // Each service outcome maps to a status code. Any outcome not listed falls through to
            // 500 instead of being reported as success.
            return outcome switch
            {
                ConfigService.UpdateRecordOutcome.Ok => Results.NoContent(),
                ConfigService.UpdateRecordOutcome.NotFound => Results.NotFound(),
                ConfigService.UpdateRecordOutcome.NameRequired => Results.BadRequest(new { error = "A collector's name cannot be empty." }),
                ConfigService.UpdateRecordOutcome.NameTaken => Results.Conflict(new { error = "A collector with that name already exists." }),
                ConfigService.UpdateRecordOutcome.BadSettings => Results.BadRequest(new { error = "The settings payload was not valid JSON. Nothing was written." }),
                _ => Results.StatusCode(StatusCodes.Status500InternalServerError)
            };
        }).ExcludeFromDescription();

        // PATCH /collectors/{id}/active — toggle whether a collector runs without
        // touching its record or its settings.
        group.MapPatch("/collectors/{id}/active", async (
            string id,
            [FromBody] SetActiveRequest body,
            [FromServices] ConfigService config,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            IResult? denied = RequireAdmin(ctx, authEnabled);
            if (denied != null) return denied;
            // Only the Active flag is changed. A false return, treated here as an unknown id,
            // gives 404.
            bool updated = await config.SetCollectorActiveAsync(id, body.Active, ct);
            return updated ? Results.NoContent() : Results.NotFound();
        }).ExcludeFromDescription();

        // PUT /collectors/{id}/historians — replace the set of historians a collector
        // publishes to.
        group.MapPut("/collectors/{id}/historians", async (
            string id,
            [FromBody] SetHistoriansRequest body,
            [FromServices] ConfigService config,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            IResult? denied = RequireAdmin(ctx, authEnabled);
            if (denied != null) return denied;
            // The supplied list replaces the whole set of historians rather than being merged into
            // it.
            bool updated = await config.SetCollectorHistoriansAsync(id, body.Historians, ct);
            return updated ? Results.NoContent() : Results.NotFound();
        }).ExcludeFromDescription();

        // PUT /collectors/{id}/settings — replace an instance's settings blob.
        group.MapPut("/collectors/{id}/settings", async (string id, HttpRequest request, [FromServices] ConfigService config, [FromServices] PluginService plugins, HttpContext ctx, CancellationToken ct) =>
        {
            IResult? denied = RequireAdmin(ctx, authEnabled);
            if (denied != null) return denied;
            using StreamReader reader = new(request.Body);
            // The raw body is read as text and is not parsed here, so checking that it is valid is
            // left to SaveInstanceSettingsAsync.
            string body = await reader.ReadToEndAsync(ct);
            // Secret keys come from the stored type of the instance. A false return becomes 404.
            bool saved = await config.SaveInstanceSettingsAsync(id, body, ct,
                plugins.SecretKeysFor(config.FindById(id)?.Type));
            return saved ? Results.NoContent() : Results.NotFound();
        }).ExcludeFromDescription();

        // GET /collectors/{id}/settings — the instance's stored settings.
        RouteHandlerBuilder settings = group.MapGet("/collectors/{id}/settings", async (string id, [FromServices] ConfigService config,
            [FromServices] PluginService plugins, CancellationToken ct) =>
        {
            // The stored JSON is returned unchanged with an application/json content type. A null
            // result gives 404.
            string? json = await config.GetInstanceSettingsAsJsonAsync(id, ct,
                plugins.SecretKeysFor(config.FindById(id)?.Type));
            return json != null ? Results.Text(json, "application/json") : Results.NotFound();
        }).ExcludeFromDescription();
        // Same UiAccess gate as the other read routes.
        if (authEnabled)
            settings.RequireAuthorization("UiAccess");

        // GET /collectors/{id}/settings/schema — the settings JSON schema for a collector instance.
        RouteHandlerBuilder schema = group.MapGet("/collectors/{id}/settings/schema", ([FromServices] ConfigService config, [FromServices] PluginService plugins, string id) =>
        {
            // The schema is chosen by the instance's stored type. An unknown id, a missing type,
            // and a type with no entry in plugins.Schemas all give the same 404.
            CollectorInstanceConfig? instanceConfig = config.Configs.FirstOrDefault(c => c.Id == id);
            if (instanceConfig?.Type == null) return Results.NotFound();
            if (!plugins.Schemas.TryGetValue(instanceConfig.Type, out string? schemaJson))
                return Results.NotFound();
            return Results.Text(schemaJson, "application/json");
        }).ExcludeFromDescription();
        if (authEnabled)
            schema.RequireAuthorization("UiAccess");

        // POST /collectors/{id}/settings/reset — overwrite the settings with a
        // plugin-supplied example. `example` names which one.
        group.MapPost("/collectors/{id}/settings/reset", async (
            string id,
            [FromQuery] string? example,
            [FromServices] ConfigService config,
            [FromServices] PluginService plugins,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            // Same gate as the other settings routes.
            IResult? denied = RequireAdmin(ctx, authEnabled);
            if (denied != null) return denied;

            // Checks run in order: unknown id gives 404, no type gives 409, a plugin without reset
            // support gives 400, and an unknown example gives 400.
            var instanceConfig = config.Configs.FirstOrDefault(c => c.Id == id);
            if (instanceConfig == null)
                return Results.NotFound();

            if (instanceConfig.Type == null)
                return Results.Conflict(new { error = "This collector has no plugin type set. There is nothing to reset." });

            if (!plugins.SupportsReset(instanceConfig.Type))
                return Results.BadRequest(new { error = $"Plugin type '{instanceConfig.Type}' does not support resetting." });

            // example is passed as received, including null. The message quotes it as it came in.
            if (!plugins.TryGetResetJson(instanceConfig.Type, example, out string? json))
                return Results.BadRequest(new { error = $"Unknown example '{example}' for plugin type '{instanceConfig.Type}'." });

            // Unlike the other settings writes, null is passed where those pass the plugin's
            // secret keys. The null-forgiving operator relies on TryGetResetJson having returned
            // true.
            bool saved = await config.SaveInstanceSettingsAsync(id, json!, ct, null);
            return saved ? Results.NoContent() : Results.NotFound();
        }).ExcludeFromDescription();

        // GET /collectors/{id}/throughput — rolling per-second sample history
        RouteHandlerBuilder throughput = group.MapGet("/collectors/{id}/throughput", (string id, [FromServices] CollectorSupervisor manager) =>
        {
            // An unknown id returns 200 with an empty array rather than 404.
            CollectorInstance? instance = manager.Instances.FirstOrDefault(i => i.Id == id);
            if (instance == null)
                return Results.Ok(Array.Empty<object>());

            // Rates are rounded to two decimals, e.g. 12.3456 tags per second is sent as 12.35.
            var samples = instance.ThroughputHistory.Select(s => new
            {
                timestamp = s.Timestamp,
                tagsPerSecond = Math.Round(s.TagsPerSecond, 2)
            });
            return Results.Ok(samples);
        }).ExcludeFromDescription();
        if (authEnabled)
            throughput.RequireAuthorization("UiAccess");

        // GET /collectors/{id}/preview — tag summaries for the preview window
        RouteHandlerBuilder preview = group.MapGet("/collectors/{id}/preview", (string id, [FromServices] CollectorSupervisor manager) =>
        {
            // Unlike throughput, an unknown id here gives 404.
            CollectorInstance? instance = manager.Instances.FirstOrDefault(i => i.Id == id);
            if (instance == null)
                return Results.NotFound();

            // The active flag and the summary are read in two separate calls on the instance.
            bool isActive = instance.IsActive;
            var tags = instance.GetPreviewSummary();
            // tagCount is the size of the summary list. Each LastValue is sent as its ToString
            // text, and a null value stays null.
            return Results.Ok(new
            {
                isActive,
                tagCount = tags.Count,
                tags = tags.Select(t => new
                {
                    name = t.Name,
                    description = t.Description,
                    dataType = t.DataType,
                    fields = t.Fields,
                    uom = t.UOM,
                    bufferedCount = t.BufferedCount,
                    lastValue = t.LastValue?.ToString(),
                    lastTimestamp = t.LastTimestamp
                })
            });
        }).ExcludeFromDescription();
        if (authEnabled)
            preview.RequireAuthorization("UiAccess");

        // GET /collectors/{id}/preview/tags/{tagname} — all TVQ buffered for a tag
        RouteHandlerBuilder previewTag = group.MapGet("/collectors/{id}/preview/tags/{tagname}", (string id, string tagname, [FromServices] CollectorSupervisor manager) =>
        {
            // Routing decodes the path but leaves "%2F" as is: the '/' in MQTT and Sparkplug B tag
            // names is restored here.
            tagname = tagname.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
            // The replacement is case-insensitive, so both "line%2Ftemp" and "line%2ftemp" become
            // "line/temp" before the lookup.
            CollectorInstance? instance = manager.Instances.FirstOrDefault(i => i.Id == id);
            // When no instance matches the id, an empty list is used, so the route answers 200
            // with count 0 instead of 404.
            var entries = instance?.GetPreviewBufferForTag(tagname) ?? new();
            return Results.Ok(new
            {
                name = tagname,
                count = entries.Count,
                entries = entries.Select(t => new { timestamp = t.Timestamp, value = t.Value?.ToString(), quality = t.Quality })
            });
        }).ExcludeFromDescription();
        if (authEnabled)
            previewTag.RequireAuthorization("UiAccess");

        // DELETE /collectors/{id}/preview/buffer — clear the preview buffer
        RouteHandlerBuilder clearBuffer = group.MapDelete("/collectors/{id}/preview/buffer", (string id, [FromServices] CollectorSupervisor manager) =>
        {
            // The handler returns 200 whether or not a matching instance was found and cleared.
            CollectorInstance? instance = manager.Instances.FirstOrDefault(i => i.Id == id);
            instance?.ClearPreviewBuffer();
            return Results.Ok();
        }).ExcludeFromDescription();
        // This deleting route is gated by UiAccess rather than RequireAdmin.
        if (authEnabled)
            clearBuffer.RequireAuthorization("UiAccess");

        // Returning the group allows further chained registrations.
        return group;
    }

    /// <summary>
    /// Returns null when the caller may write, otherwise the result to return
    /// (401/403). Inlined in the handler rather than a shared filter.
    ///
    /// With authentication on, only a user in the administrator role may write;
    /// the read routes require UiAccess.
    /// </summary>
    internal static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        // With authentication off, every caller may write.
        if (!authEnabled)
            return null;

        // An unauthenticated caller gets 401. An authenticated one without the role gets 403
        // below.
        if (ctx.User.Identity?.IsAuthenticated != true)
            return Results.Unauthorized();

        // A user with UiAccess alone does not qualify.
        return ctx.User.IsInRole("pulse:administrator") ? null : Results.StatusCode(StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Only Type is required. Settings arrives as a raw JsonNode and is later serialised to a
    /// string for seeding.
    /// </summary>
    public record AddCollectorRequest(string Type, string? Name = null, string? Description = null, JsonNode? Settings = null, List<HistorianLink>? Historians = null);
    /// <summary>
    /// Type is optional here. Whatever is sent is passed to PluginTypeRule.RefuseChange, which
    /// judges it against the stored collector.
    /// </summary>
    public record UpdateCollectorRecordRequest(string Name, string Description, JsonNode? Settings, string? Type = null);
    /// <summary>
    /// Body for the PATCH route that switches a collector on or off.
    /// </summary>
    public record SetActiveRequest(bool Active);
    /// <summary>
    /// Body for the route that replaces the full historian list.
    /// </summary>
    public record SetHistoriansRequest(List<HistorianLink> Historians);
}
