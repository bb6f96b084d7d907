/*
 * Exposes admin-only agent tools that change Explorer sources and trends, each taking the model's
 * string arguments, checking or parsing them, and handing a command to
 * ExplorerAgentCommandDispatcher, which turns the outcome into a text reply. Source add and update
 * run their type and authentication-mode checks in a short-lived DI scope before dispatch, so
 * refused input returns early and never becomes a command. Start and stop append the runtime state
 * read once the dispatch has returned. Remove looks up referencing visuals unless the caller
 * confirms. Parse errors and refusals come back as strings rather than exceptions.
 */
using System.ComponentModel;
using System.Text.Json;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Plugins;
using Selravo.Explorer.Application.Sources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.AI;
using Selravo.Explorer.Application.Trends;
using Selravo.Explorer.Endpoints;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Validators;

namespace Selravo.Explorer.Infrastructure.Agent;

/// <summary>
/// Admin-only agent tools for writing Explorer state: source lifecycle (add/update/start/stop/test/remove)
/// and trends.
/// </summary>
internal sealed class ExplorerWriteToolProvider(IServiceScopeFactory scopeFactory, VisualConfigurationProvider visuals) : IToolProvider
{
    /// <summary>
    /// The authentication and secrets contract appended to the descriptions of the source tools that carry
    /// a connection's <c>details</c>.
    /// </summary>
    private const string AuthAndSecrets = " A connection's Authentication mode (Auth.Mode) must be exactly Off, Host or Custom; anything else is refused naming the field. Secrets read back as \"\": leave one out or send \"\" to keep the stored value, send a value to set it, or JSON null to clear it.";

    /// <summary>
    /// Exposed through RequiredRole, so one role requirement covers every tool this provider
    /// returns.
    /// </summary>
    private const string AdminRole = "pulse:administrator";
    /// <summary>
    /// Built once per provider from the same scope factory the provider uses for its own lookups,
    /// and shared by all tools.
    /// </summary>
    private readonly ExplorerAgentCommandDispatcher _dispatcher = new(scopeFactory);

    public string Name => "ExplorerWriteToolProvider";
    public string RequiredRole => AdminRole;

    /// <summary>
    /// Each call builds new AITool instances over the private methods below; the Description
    /// attributes on their parameters become the argument descriptions the model sees.
    /// AuthAndSecrets is appended only to the two tools that take a details JSON.
    /// </summary>
    public IEnumerable<AITool> GetTools() =>
    [
        AIFunctionFactory.Create(AddSource, "AddSource",
            "Add a new source. Provide the source type token (required: a source's type is set here and can never be changed afterwards), a unique display name, and the type's settings as a JSON object. Runs the same validation the UI runs (unknown type, duplicate name, per-type settings) before creating. A mode left out is Host." + AuthAndSecrets),
        AIFunctionFactory.Create(UpdateSourceSettings, "UpdateSourceSettings",
            "Update an existing source's display name and/or settings. Provide the source id, the new name, and the settings as a JSON object. Validated against the source's type, which this cannot change, before saving. A mode left out keeps the stored one." + AuthAndSecrets),
        AIFunctionFactory.Create(StartSource, "StartSource",
            "Start (enable and deploy) a source, on a fresh retry ladder: a source that is already enabled but Faulted or Suspended is retried now. Returns once the deploy has finished (or after 20 seconds, when it is still Starting) and says the state the source is in."),
        AIFunctionFactory.Create(StopSource, "StopSource",
            "Stop (disable and undeploy) a source. Returns once the undeploy has finished (or after 20 seconds, when it is still Stopping) and says the state the source is in."),
        AIFunctionFactory.Create(TestSource, "TestSource",
            "Probe a source's upstream connection using its saved settings, without deploying it. Requires the source's plugin to support testing."),
        AIFunctionFactory.Create(RemoveSource, "RemoveSource",
            "Remove a source. Refuses if any trend/visual references it unless confirm=true is passed (referencing trends then become unavailable)."),
        AIFunctionFactory.Create(AddTrend, "AddTrend",
            "Add a new trend. Provide the full trend configuration as JSON (name, folderId?, frames, bands, context, display). Read GetTrendSchema / ListTrendItemTypes first."),
        AIFunctionFactory.Create(UpdateTrend, "UpdateTrend",
            "Update an existing trend by id. Provide the full trend configuration as JSON (name, folderId?, frames, bands, context, display)."),
        AIFunctionFactory.Create(RemoveTrend, "RemoveTrend",
            "Remove a trend/visual by id.")
    ];

    private async Task<string> AddSource([Description("The source type token (e.g. Historian). Required, and must be a registered source type. It cannot be changed after the source is added.")] string type, [Description("A unique display name for the source.")] string name, [Description("The source's settings as a JSON object (shape per the source type). Auth.Mode is Off, Host or Custom; left out, it is Host.")] string detailsJson)
    {
        // Reject a missing/unknown type up front.
        if (SourcePluginTypeRule.ForCreate(type) is { } typeError)
            return JsonSerializer.Serialize(new { error = typeError, field = "type" });

        // A parse failure returns plain text, not the JSON error object used for the type and auth
        // refusals.
        if (!TryParseElement(detailsJson, out var details, out var parseError))
            return parseError;

        // Refuse an invalid authentication mode before the source is written, tagged with the `details` field.
        using (var scope = scopeFactory.CreateScope())
            if (SourceAuthModeFilter.ForCreate(scope.ServiceProvider, type, details) is { } refused)
                return RenderRefusal(refused);

        // The dispatcher validates the request, maps it to AddSourceCommand, and builds the reply
        // from the created Source, so the id reported is the one actually assigned.
        var request = new AddSourceRequest(type, name, details);
        return await _dispatcher.ValidateAndDispatchAsync(request,
            r => new AddSourceCommand(r.Type, r.Name, r.Details),
            (Shared.Source source) => $"Source '{source.Name}' created with id '{source.Id}'.");
    }

    private async Task<string> UpdateSourceSettings([Description("The source id to update (e.g. src_xxxxxx).")] string id, [Description("The new display name for the source.")] string name, [Description("The new settings as a JSON object (shape per the source type). Auth.Mode is Off, Host or Custom; left out, the stored mode is kept.")] string detailsJson)
    {
        // There is no type rule here: the type belongs to the stored source, which the update
        // filter looks up by id, so that check is asynchronous.
        if (!TryParseElement(detailsJson, out var details, out var parseError))
            return parseError;

        // The scope is disposed before dispatch; it serves only the auth-mode check.
        using (var scope = scopeFactory.CreateScope())
            if (await SourceAuthModeFilter.ForUpdateAsync(scope.ServiceProvider, id, details, CancellationToken.None) is { } refused)
                return RenderRefusal(refused);

        var request = new UpdateSourceRequest(SourceId: id, Name: name, Details: details);
        // The request itself is dispatched as the command, so the mapping is the identity.
        return await _dispatcher.ValidateAndDispatchAsync(request,
            r => r,
            () => $"Source '{id}' updated.");
    }

    private async Task<string> StartSource([Description("The source id (e.g. src_xxxxxx).")] string id)
    {
        // Wait: true asks the command to wait for the deploy. The reply lambda runs after dispatch
        // returns, so StateOf reads the state at that moment, for example "Source 'src_1' started;
        // it is now Starting." when the deploy is still in progress.
        var result = await _dispatcher.DispatchAsync(
            new SetSourceEnabledCommand(id, Enabled: true, Wait: true),
            () => $"Source '{id}' started{StateOf(id)}.");
        return result;
    }

    private async Task<string> StopSource([Description("The source id (e.g. src_xxxxxx).")] string id)
    {
        // Same pattern as StartSource with Enabled: false, so the reported state reflects the
        // undeploy as far as it has got.
        var result = await _dispatcher.DispatchAsync(
            new SetSourceEnabledCommand(id, Enabled: false, Wait: true),
            () => $"Source '{id}' stopped{StateOf(id)}.");
        return result;
    }

    /// <summary>
    /// Appends the runtime state, or nothing at all.
    /// </summary>
    private string StateOf(string id)
    {
        using var scope = scopeFactory.CreateScope();
        // GetService rather than GetRequiredService: a missing store, an unknown id or a null
        // state all yield "", leaving the bare "started" or "stopped" message.
        return scope.ServiceProvider.GetService<PluginRuntimeStore>()?.Get(id)?.State is { } state
            ? $"; it is now {state}"
            : "";
    }

    private async Task<string> TestSource([Description("The source id (e.g. src_xxxxxx).")] string id)
    {
        // The command keys on the source type, so the probe needs the type of the saved source first.
        string type;
        // An unknown id yields an empty type instead of an exception, and the command is still
        // dispatched with it.
        using (var scope = scopeFactory.CreateScope())
            type = scope.ServiceProvider.GetRequiredService<SourceConfigService>().GetSourceRecord(id)?.Type ?? "";

        // Details: null together with SourceId points the probe at the saved settings; the
        // response is serialized whole with web options (camelCase names) so the model sees every
        // field.
        var result = await _dispatcher.DispatchAsync<SourceTestResponse>(
            new TestSourceCommand(type, Details: null, SourceId: id),
            response => JsonSerializer.Serialize(response, JsonSerializerOptions.Web));
        return result;
    }

    private async Task<string> RemoveSource([Description("The source id to remove (e.g. src_xxxxxx).")] string id, [Description("Pass true to remove even when trends reference the source (they become unavailable). Default false.")] bool confirm = false)
    {
        // Trends keep the id after the source is gone, leaving them unavailable. Refuse unless the caller
        // explicitly confirms, and say which visuals would be affected.
        if (!confirm)
        {
            // Reached only when confirm is false; with confirm=true no lookup is made and the
            // delete goes straight through.
            var referenced = await visuals.GetReferencingVisualIdsAsync(id, CancellationToken.None);
            // With two references the reply reads "Source 'src_1' is referenced by 2 visual(s):
            // trd_a, trd_b." and nothing is deleted.
            if (referenced.Count > 0)
                return $"Source '{id}' is referenced by {referenced.Count} visual(s): {string.Join(", ", referenced)}. " +
                       "Pass confirm=true to remove anyway; referencing trends will become unavailable.";
        }

        var result = await _dispatcher.DispatchAsync(
            new DeleteSourceCommand(id),
            () => $"Source '{id}' removed.");
        return result;
    }

    private async Task<string> AddTrend([Description("The full trend configuration as JSON (a TrendVisual: name, folderId?, frames, bands, context, display).")] string visualJson)
    {
        // The whole configuration is parsed into a TrendVisual here; checking its content is left
        // to the command.
        if (!TryParseTrend(visualJson, out var visual, out var parseError))
            return parseError;

        var result = await _dispatcher.DispatchAsync(
            new AddVisualCommand(visual),
            (string trendId) => $"Trend created with id '{trendId}'.");
        return result;
    }

    private async Task<string> UpdateTrend([Description("The trend/visual id to update (e.g. trd_xxxxxx).")] string id, [Description("The full trend configuration as JSON (a TrendVisual: name, folderId?, frames, bands, context, display).")] string visualJson)
    {
        if (!TryParseTrend(visualJson, out var visual, out var parseError))
            return parseError;

        // The id comes from the argument, not from the JSON body; the string result is ignored and
        // the reply names the given id.
        var result = await _dispatcher.DispatchAsync(
            new UpdateVisualCommand(id, visual),
            (string _) => $"Trend '{id}' updated.");
        return result;
    }

    private async Task<string> RemoveTrend([Description("The trend/visual id to remove (e.g. trd_xxxxxx).")] string id)
    {
        // No reference check applies here, unlike RemoveSource.
        var result = await _dispatcher.DispatchAsync(
            new DeleteVisualCommand(id),
            () => $"Trend '{id}' removed.");
        return result;
    }

    /// <summary>
    /// Renders a refused <c>details</c> block as a JSON object with the refusal's own wording, tagged with
    /// the <c>details</c> field.
    /// </summary>
    private static string RenderRefusal(Core.API.HostSettings.ConnectionAuthModeRefusal refused)
        => JsonSerializer.Serialize(new { error = refused.Message, field = "details." + refused.Field });

    /// <summary>
    /// Accepts any JSON value, not only objects; shape checks happen later in the filters and
    /// validators.
    /// </summary>
    private static bool TryParseElement(string json, out JsonElement element, out string error)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone is required because the document is disposed when the using ends, and an
            // element of a disposed document can no longer be read.
            element = doc.RootElement.Clone();
            error = "";
            return true;
        }
        catch (JsonException ex)
        {
            element = default;
            // For input such as "{name:" the reply is this prefix followed by the parser's own
            // message.
            error = "Could not parse settings JSON: " + ex.Message;
            return false;
        }
    }

    private static bool TryParseTrend(string json, out TrendVisual visual, out string error)
    {
        try
        {
            // A literal JSON null deserializes to null and is caught by the check below, while an
            // empty string throws JsonException and lands in the catch.
            visual = JsonSerializer.Deserialize<TrendVisual>(json, JsonSerializerOptions.Web)!;
            if (visual is null)
            {
                error = "Could not parse trend JSON: empty body.";
                return false;
            }
            error = "";
            return true;
        }
        catch (JsonException ex)
        {
            // The out parameter must be assigned; callers return as soon as the method yields
            // false and never read it.
            visual = null!;
            error = "Could not parse trend JSON: " + ex.Message;
            return false;
        }
    }
}
