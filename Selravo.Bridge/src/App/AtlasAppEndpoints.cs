/*
 * Maps a GET and a PUT on /atlas under the given route group, both hidden from the API
 * description. GET merges the effective settings JSON with the running BridgeOptions and the
 * link's live status. PUT validates the ports, edits the JSON tree in place, writes it back, and
 * then compares the saved address with the running one to report whether a restart is needed.
 * Authorization applies only when authEnabled is true: GET needs the UiAccess policy, and PUT
 * checks the administrator role inside the handler.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using Selravo.Bridge.Api;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Auth;

namespace Selravo.Bridge.App;

/// <summary>
/// Bridge's single Atlas connection under /app/atlas: read it (with the link's status) and save
/// it into settings.config's <c>Atlas</c> section. The lookups, the link status and
/// authentication follow the saved settings at once; the value hubs move to a new address only
/// after a restart, which the save reports as <c>restartRequired</c>.
/// </summary>
public static class AtlasAppEndpoints
{
    public static RouteGroupBuilder MapAtlasEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var read = group.MapGet("/atlas", (
                HostSettingsWriter hostSettings,
                IOptions<BridgeOptions> options,
                IServiceProvider services) =>
            Results.Ok(Read(hostSettings, options.Value, services.GetService<BridgeAtlasLink>())))
            .ExcludeFromDescription();
        if (authEnabled) read.RequireAuthorization("UiAccess");

        group.MapPut("/atlas", async (
                AtlasConnectionEditDto edit,
                HostSettingsWriter hostSettings,
                IOptions<BridgeOptions> options,
                HttpContext ctx,
                CancellationToken ct) =>
            RequireAdmin(ctx, authEnabled) ?? await SaveAsync(edit, hostSettings, options.Value, ct).ConfigureAwait(false))
            .ExcludeFromDescription();

        return group;
    }

    /// <summary>The stored Atlas connection; values the file does not hold read as the running defaults.</summary>
    public static AtlasConnectionDto Read(HostSettingsWriter hostSettings, BridgeOptions options, BridgeAtlasLink? link)
    {
        var atlas = hostSettings.ReadEffective()["Atlas"] as JsonObject;
        var auth = atlas?["Auth"] as JsonObject;
        var idp = auth?["IdP"] as JsonObject;
        // The secret never leaves the server: a stored non-empty value reads as the configured
        // sentinel, and an empty or missing one as null.
        var secret = Text(auth, "ClientSecret");
        // Host falls back to the running value only when the file has no Atlas section at all;
        // with a section but no Host key it reads as null. Port and UseTls fall back key by key.
        return new AtlasConnectionDto
        {
            Host = atlas is null ? options.Atlas.Host : Text(atlas, "Host"),
            Port = Int(atlas, "Port") ?? options.Atlas.Port,
            UseTls = Bool(atlas, "UseTls") ?? options.Atlas.UseTls,
            Auth = new AtlasConnectionAuthDto
            {
                Mode = StoredConnectionAuthMode.Shown(StoredConnectionAuthMode.Parse(Text(auth, "Mode"))),
                ClientId = Text(auth, "ClientId"),
                ClientSecret = string.IsNullOrEmpty(secret) ? null : StoredConnectionAuthMode.ConfiguredSentinel,
                IdP = new AtlasConnectionIdPDto
                {
                    Host = Text(idp, "Host"),
                    Port = Int(idp, "Port"),
                    UseTls = Bool(idp, "UseTls"),
                },
            },
            Status = link?.Status,
        };
    }

    /// <summary>
    /// Writes the edit into settings.config. Omitted host or port keep the stored ones; an edit
    /// without an auth block keeps the stored authentication whole.
    /// </summary>
    public static async Task<IResult> SaveAsync(
        AtlasConnectionEditDto edit, HostSettingsWriter hostSettings, BridgeOptions options, CancellationToken ct)
    {
        // Ports outside 1 to 65535 are rejected before anything is read or written; a null port
        // skips the check and keeps the stored value.
        if (edit.Port is { } port && (port < 1 || port > 65535))
            return Results.BadRequest(new { error = "Port must be between 1 and 65535." });
        if (edit.Auth?.IdP?.Port is { } idpPort && (idpPort < 1 || idpPort > 65535))
            return Results.BadRequest(new { error = "The identity provider's port must be between 1 and 65535." });

        var root = hostSettings.ReadEffective();
        if (root["Atlas"] is not JsonObject atlas)
            root["Atlas"] = atlas = new JsonObject();

        if (edit.Host is not null) atlas["Host"] = edit.Host.Trim();
        if (edit.Port is not null) atlas["Port"] = edit.Port;
        atlas["UseTls"] = edit.UseTls;

        if (edit.Auth is { } authEdit)
        {
            if (atlas["Auth"] is not JsonObject auth)
                atlas["Auth"] = auth = new JsonObject();
            if (authEdit.Mode is { } mode) auth["Mode"] = mode.ToString();
            // A blank client id clears the stored one by writing null, while an omitted mode keeps
            // the stored mode.
            auth["ClientId"] = string.IsNullOrWhiteSpace(authEdit.ClientId) ? null : authEdit.ClientId.Trim();
            authEdit.ClientSecret.ApplyTo(auth, "ClientSecret");
            if (authEdit.IdP is { } idpEdit)
            {
                // A supplied IdP block replaces the stored one whole, so its blank host and null
                // fields are written as nulls rather than merged.
                auth["IdP"] = new JsonObject
                {
                    ["Host"] = string.IsNullOrWhiteSpace(idpEdit.Host) ? null : idpEdit.Host.Trim(),
                    ["Port"] = idpEdit.Port,
                    ["UseTls"] = idpEdit.UseTls,
                };
            }
        }

        await hostSettings.WriteAsync(root, ct).ConfigureAwait(false);

        // The value hubs were opened against the address bound at start-up.
        var restartRequired =
            !string.Equals(Text(atlas, "Host"), options.Atlas.Host, StringComparison.OrdinalIgnoreCase)
            || (Int(atlas, "Port") ?? options.Atlas.Port) != options.Atlas.Port
            || (Bool(atlas, "UseTls") ?? options.Atlas.UseTls) != options.Atlas.UseTls;
        return Results.Ok(new { restartRequired });
    }

    /// <summary>
    /// Returns a string value as it is and any other node, such as a number, as its JSON text; a
    /// missing key or null node gives null.
    /// </summary>
    private static string? Text(JsonObject? node, string key)
        => node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?[key]?.ToString();

    /// <summary>
    /// Accepts a JSON number or a numeric string, so both 8443 and "8443" read as 8443; any other
    /// value reads as null.
    /// </summary>
    private static int? Int(JsonObject? node, string key)
        => node?[key] is JsonValue v && (v.TryGetValue<int>(out var i) || (v.TryGetValue<string>(out var s) && int.TryParse(s, out i))) ? i : null;

    private static bool? Bool(JsonObject? node, string key)
        => node?[key] is JsonValue v && (v.TryGetValue<bool>(out var b) || (v.TryGetValue<string>(out var s) && bool.TryParse(s, out b))) ? b : null;

    /// <summary>
    /// Returns null when the caller may proceed, which is always the case without auth. Otherwise
    /// it returns 401 for an unauthenticated caller and 403 for one without the administrator role.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        if (!authEnabled) return null;
        if (ctx.User.Identity?.IsAuthenticated != true) return Results.Unauthorized();
        if (!ctx.User.IsInRole("pulse:administrator")) return Results.StatusCode(StatusCodes.Status403Forbidden);
        return null;
    }
}
