/*
 * Exposes plugin metadata and a plugin test action over HTTP under /app/plugins, and every handler
 * hands its work to the IAppPluginCatalog taken from services. The four GET routes only read, and
 * those that look up a single item answer 404 when the catalog returns null. The POST route
 * forwards the request body to the catalog's test call. Gate decides for each route whether an
 * authorization policy is attached, and ParseSettings turns stored defaults or example JSON into a
 * node for the client.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Core.Configuration;

namespace Selravo.Core.Host.Plugins;

public static class AppPluginEndpoints
{
    // Reading plugin metadata requires the UiAccess policy; running a plugin test requires
    // the UiAdministratorAccess policy.
    public static IEndpointRouteBuilder MapSelravoPlugins(this IEndpointRouteBuilder app, IConfiguration configuration)
        => app.MapSelravoPlugins(PulseConnection.IsAuthEnabled(configuration));

    public static IEndpointRouteBuilder MapSelravoPlugins(this IEndpointRouteBuilder app, bool gateMutations)
    {
        var group = app.MapGroup("/app/plugins");

        Gate(group.MapGet("/", async ([FromServices] IAppPluginCatalog catalog, CancellationToken ct) =>
            Results.Ok(await catalog.ListAsync(ct))).ExcludeFromDescription(), gateMutations, "UiAccess");

        Gate(group.MapGet("/{typeName}/schema", async (string typeName, [FromServices] IAppPluginCatalog catalog, CancellationToken ct) =>
        {
            var schema = await catalog.GetSchemaAsync(typeName, ct);
            // The schema string is sent unchanged with a JSON content type, so it is not encoded
            // again as a JSON string value.
            return schema is null ? Results.NotFound() : Results.Text(schema, "application/json");
        }).ExcludeFromDescription(), gateMutations, "UiAccess");

        Gate(group.MapGet("/{typeName}/defaults", async (string typeName, [FromServices] IAppPluginCatalog catalog, CancellationToken ct) =>
        {
            var json = await catalog.GetDefaultsAsync(typeName, ct);
            if (json is null) return Results.NotFound();
            // RawJson is returned even when ParseSettings yields null, so a client still gets the
            // original text of defaults that cannot be parsed.
            return Results.Ok(new { Settings = ParseSettings(json), RawJson = json });
        }).ExcludeFromDescription(), gateMutations, "UiAccess");

        Gate(group.MapGet("/{typeName}/examples/{exampleId}", async (string typeName, string exampleId, [FromServices] IAppPluginCatalog catalog, CancellationToken ct) =>
        {
            var json = await catalog.GetExampleAsync(typeName, exampleId, ct);
            if (json is null) return Results.NotFound();
            return Results.Ok(new { ExampleId = exampleId, Settings = ParseSettings(json), RawJson = json });
        }).ExcludeFromDescription(), gateMutations, "UiAccess");

        Gate(group.MapPost("/{typeName}/test", (string typeName, AppPluginTestRequest body, [FromServices] IAppPluginCatalog catalog, CancellationToken ct) =>
            catalog.TestAsync(typeName, body, ct)).ExcludeFromDescription(), gateMutations, "UiAdministratorAccess");

        return app;
    }

    // The policy is applied only when auth is enabled; with auth disabled there is no identity to check.
    private static void Gate(RouteHandlerBuilder route, bool authEnabled, string policy)
    {
        if (authEnabled) route.RequireAuthorization(policy);
    }

    private static JsonNode? ParseSettings(string text)
    {
        // Parsed with ConfigurationJson.ReadOptions; text that cannot be parsed yields null settings.
        try
        {
            var root = JsonNode.Parse(text, documentOptions: ConfigurationJson.ReadOptions);
            // Takes a "Settings" property first, then "settings", and otherwise the whole
            // document, so {"Settings":{"a":1}} gives {"a":1} and {"a":1} gives itself; DeepClone
            // detaches the chosen node from the parsed tree, and a JSON null literal gives null.
            return (root?["Settings"] ?? root?["settings"] ?? root)?.DeepClone();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
