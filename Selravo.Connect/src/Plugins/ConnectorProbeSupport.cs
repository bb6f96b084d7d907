using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Selravo.Connect.Abstractions;
using Selravo.Core.Configuration;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Plugins;

/// <summary>
/// The probe machinery behind the connector plugin-management surface: the candidate-settings resolution,
/// module lookup, and the HTTP mapping of the <see cref="ITestablePlugin{TContext}"/> /
/// <see cref="IPreviewablePlugin{TContext}"/> results. A probe runs against a
/// <see cref="ConnectorProbeContext"/> built for it, never against the running instance.
/// </summary>
internal static class ConnectorProbeSupport
{
    /// <summary>Test budget, seconds — a Test a plugin accepts must finish promptly.</summary>
    public const int TestTimeoutSeconds = 30;

    /// <summary>Preview budget, seconds.</summary>
    public const int PreviewTimeoutSeconds = 60;

    /// <summary>
    /// Resolves the settings a probe examines: the candidate blob when one is supplied, with the stored
    /// secrets carried forward from the instance's persisted settings; else the instance's persisted
    /// settings; else an empty object.
    /// </summary>
    public static async Task<string?> ResolveCandidateSettingsJsonAsync(
        ConfigService config, string instanceId, JsonObject? candidateSettings, CancellationToken ct,
        IReadOnlySet<string>? secretKeys = null)
    {
        // The persisted settings are read even when a candidate is supplied, because stored
        // secrets have to be carried forward from them.
        var currentJson = await config.GetInstanceSettingsAsJsonAsync(instanceId, ct).ConfigureAwait(false);
        var currentSettings = currentJson is null
            ? null
            : (JsonNode.Parse(currentJson, documentOptions: ConfigurationJson.ReadOptions) as JsonObject)?["Settings"] as JsonObject;

        if (candidateSettings is not null)
        {
            // The candidate is cloned so that carrying secrets in never changes the caller's
            // JsonObject.
            var merged = candidateSettings.DeepClone().AsObject();
            // Without secret keys the candidate passes through unchanged. A blank secret field in
            // the form then reaches the plugin as blank, not as the stored value.
            if (secretKeys is not null)
                global::Selravo.Core.API.HostSettings.SecretFields.CarryStored(merged, currentSettings, secretKeys); // §6.4

            return merged.ToJsonString(ConfigurationJson.WriteOptions);
        }

        // If there is no candidate, the probe runs against what is saved. If nothing is saved, it
        // runs against an empty object.
        return currentSettings?.ToJsonString(ConfigurationJson.WriteOptions) ?? "{}";
    }

    // Checks whether the candidate settings would move the instance's identity provider, before the
    // candidate reaches the plugin. null when there is no candidate to judge.
    private static async Task<global::Selravo.Core.API.HostSettings.MovedIdentityProviderRefusal?> MovedIdentityProviderAsync(
        ConfigService config, string id, JsonObject? candidateSettings, IConnectorPluginModule module,
        CancellationToken ct)
    {
        // With no candidate, the probe uses the persisted settings, which cannot move the identity
        // provider relative to themselves.
        if (candidateSettings is null) return null;

        var settingsJson = candidateSettings.ToJsonString(ConfigurationJson.WriteOptions);
        // The module supplies the paths that hold its auth mode, so the comparison looks only at
        // the fields this plugin treats as identity.
        return await config.MovedIdentityProviderAsync(id, settingsJson, PluginService.AuthModePathsOf(module), ct).ConfigureAwait(false);
    }

    public static IConnectorPluginModule? ResolveModule(ConnectorSupervisor manager, string typeName)
        => string.IsNullOrWhiteSpace(typeName)
            ? null
            : manager.GetModules().GetValueOrDefault(typeName);

    /// <summary>
    /// Runs <see cref="TestAsync"/> and maps its outcome to an HTTP answer. Blank
    /// <paramref name="instanceId"/> tests a plugin type before an instance of it exists.
    /// </summary>
    public static async Task<IResult> RunTestAsync(
        string typeName, string? instanceId, JsonObject? candidateSettings,
        ConfigService config, ConnectorSupervisor manager, ILoggerFactory loggerFactory, CancellationToken requestAborted)
    {
        var outcome = await TestAsync(typeName, instanceId, candidateSettings, config, manager, loggerFactory,
            requestAborted).ConfigureAwait(false);
        return ToHttpResult(outcome);
    }

    /// <summary>
    /// The probe body shared by the Test endpoints — module-present gate → instance checks → bounded
    /// invocation — answering with <see cref="TestOutcome"/> instead of a raw <see cref="IResult"/>, so a
    /// caller can apply the verdict without an endpoint context. Blank <paramref name="instanceId"/> mints
    /// the synthetic probe id.
    /// </summary>
    public static async Task<TestOutcome> TestAsync(
        string typeName, string? instanceId, JsonObject? candidateSettings,
        ConfigService config, ConnectorSupervisor manager, ILoggerFactory loggerFactory, CancellationToken requestAborted)
    {
        // A blank id is the new-plugin reach-check: the probe runs under a synthetic id.
        if (string.IsNullOrWhiteSpace(instanceId))
        {
            // Resolve the module BEFORE reading the candidate, so an unloaded type answers 404
            // regardless of candidate presence.
            var newModule = ResolveModule(manager, typeName);
            if (newModule is null) return TestOutcome.NotFound();

            if (candidateSettings is null)
                return TestOutcome.BadRequest(
                    "Candidate settings are required to test a plugin type before an instance of it has been created.");

            // No secrets are carried here: there is no stored instance to carry them from, so the
            // candidate is serialized as given.
            return await ProbeAsync(newModule, NewInstanceProbeId(typeName), alias: null,
                candidateSettings.ToJsonString(ConfigurationJson.WriteOptions),
                loggerFactory, config.CertificatesPath, manager, requestAborted).ConfigureAwait(false);
        }

        var instance = config.FindById(instanceId);
        if (instance is null) return TestOutcome.NotFound();

        // No recorded type → no module to gate or probe against: a conflict with the named remedy, not a
        // misleading "plugin type ''" 404.
        if (string.IsNullOrWhiteSpace(instance.Type))
            return TestOutcome.Conflict(
                "This instance has no plugin type set; there is nothing to test. Remove it and add it again with the plugin it should run.");

        var module = ResolveModule(manager, typeName);
        // Not loaded on this host → a 404 NAMING the missing module, distinct from the instance-not-found
        // NotFound above.
        if (module is null) return TestOutcome.NotFound($"Plugin type '{typeName}' is not loaded on this host; there is nothing to probe with.");

        // The route type must equal the stored instance type, so one plugin's result is never labelled with
        // another plugin's name.
        if (!string.Equals(instance.Type, typeName, StringComparison.Ordinal))
            return TestOutcome.Conflict(
                $"Instance '{instance.Id}' is a '{instance.Type}' connector, not '{typeName}'. Test it under its own plugin type.");

        // A candidate that moves the identity provider is refused before the plugin runs, as the save it
        // precedes would be.
        var testMoved = await MovedIdentityProviderAsync(config, instance.Id, candidateSettings, module, requestAborted).ConfigureAwait(false);
        if (testMoved is not null)
            return TestOutcome.Answered(PluginTestResult.Failed(testMoved.Message, TimeSpan.Zero,
                "Authentication", testMoved.Message, testMoved.Field));

        // Resolution happens after every gate, so a refused request never reads or merges stored
        // secrets.
        var candidateJson = await ResolveCandidateSettingsJsonAsync(config, instance.Id, candidateSettings, requestAborted,
            PluginService.SecretKeysOf(module)).ConfigureAwait(false); // §6.4
        return await ProbeAsync(module, instance.Id, instance.Alias, candidateJson,
            loggerFactory, config.CertificatesPath, manager, requestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// The synthetic id a new-plugin Test runs under: <c>(new {typeName})</c>, parens kept, so it can't
    /// collide with a real id.
    /// </summary>
    public static string NewInstanceProbeId(string typeName) => $"(new {typeName})";

    // Builds the probe context over the candidate settings and runs the plugin's own Test, bounded by
    // TestTimeoutSeconds.
    private static async Task<TestOutcome> ProbeAsync(
        IConnectorPluginModule module, string id, string? alias, string? candidateJson,
        ILoggerFactory loggerFactory, string? certificatesPath, ConnectorSupervisor manager, CancellationToken requestAborted)
    {
        // This is checked before any context or token source is built, so a non-testable plugin
        // costs nothing.
        if (module is not ITestablePlugin<IConnectorPluginContext> testable)
            return TestOutcome.BadRequest("This plugin does not implement ITestablePlugin<IConnectorPluginContext> and cannot be probed.");

        var probeContext = new ConnectorProbeContext(id, candidateJson, loggerFactory, certificatesPath, alias, manager.HostIdentity);

        // Linking to the request lets a client that disconnects stop the plugin. CancelAfter adds
        // the budget on top, and whichever comes first cancels.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        cts.CancelAfter(TimeSpan.FromSeconds(TestTimeoutSeconds));

        // This is taken just before the call so the timed-out result reports how long the plugin
        // actually ran, for example about 30000 ms against a 30 s budget.
        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            var result = await testable.TestAsync(probeContext, cts.Token).ConfigureAwait(false);
            return TestOutcome.Answered(result);
        }
        catch (OperationCanceledException) when (!requestAborted.IsCancellationRequested)
        {
            // The budget elapsed (not the caller disconnecting) — answer a timed-out result, not a 500.
            return TestOutcome.Answered(PluginTestResult.TimedOut(
                TimeSpan.FromSeconds(TestTimeoutSeconds), DateTimeOffset.UtcNow - startedAt));
        }
    }

    /// <summary>
    /// Previews one binding path of a stored instance against the candidate settings, bounded by
    /// <see cref="PreviewTimeoutSeconds"/>. A refused or timed-out preview answers 200 with
    /// <c>success = false</c> and a message.
    /// </summary>
    public static async Task<IResult> RunPreviewAsync(
        string id, string bindingPath, JsonObject? candidateSettings,
        ConfigService config, ConnectorSupervisor manager, ILoggerFactory loggerFactory, CancellationToken requestAborted)
    {
        var instance = config.FindById(id);
        if (instance is null) return Results.NotFound();

        if (string.IsNullOrWhiteSpace(bindingPath))
            return Results.BadRequest(new { error = "bindingPath is required." });

        if (string.IsNullOrWhiteSpace(instance.Type))
            return Results.Conflict(new { error = "This instance has no plugin type set; there is nothing to preview." });

        var module = ResolveModule(manager, instance.Type);
        // This is a 409 rather than a 404 because the instance exists, and the conflict lies
        // between its recorded type and what this host has loaded.
        if (module is null)
            return Results.Conflict(new { error = $"This instance names plugin type '{instance.Type}', which is not loaded on this host; there is nothing to preview with." });

        if (module is not IPreviewablePlugin<IConnectorPluginContext> previewableModule)
            return Results.BadRequest(new { error = "This plugin does not implement IPreviewablePlugin<IConnectorPluginContext> and cannot be previewed." });

        var previewMoved = await MovedIdentityProviderAsync(config, id, candidateSettings, module, requestAborted).ConfigureAwait(false);
        // This is refused in the same 200 shape as a normal preview so that clients parse a single
        // form. Elapsed is 0 because the plugin was never called.
        if (previewMoved is not null)
            return Results.Ok(new
            {
                success = false,
                message = previewMoved.Message,
                columns = Array.Empty<string>(),
                rows = Array.Empty<IReadOnlyDictionary<string, object>>(),
                elapsed = 0L,
            });

        var candidateJson = await ResolveCandidateSettingsJsonAsync(config, id, candidateSettings, requestAborted,
            PluginService.SecretKeysOf(module)).ConfigureAwait(false); // §6.4
        var probeContext = new ConnectorProbeContext(id, candidateJson, loggerFactory, config.CertificatesPath,
            instance.Alias, manager.HostIdentity);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        cts.CancelAfter(TimeSpan.FromSeconds(PreviewTimeoutSeconds));

        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            var preview = await previewableModule.PreviewAsync(probeContext, bindingPath, cts.Token).ConfigureAwait(false);
            return Results.Ok(new
            {
                success = preview.Success,
                message = preview.Message,
                columns = preview.Columns,
                rows = preview.Rows,
                elapsed = (long)preview.Elapsed.TotalMilliseconds,
            });
        }
        catch (OperationCanceledException) when (!requestAborted.IsCancellationRequested)
        {
            // The budget elapsed (not the caller disconnecting) — answer an unsuccessful preview, not a 500.
            return Results.Ok(new
            {
                success = false,
                message = $"Preview timed out after {PreviewTimeoutSeconds} seconds.",
                columns = Array.Empty<string>(),
                rows = Array.Empty<IReadOnlyDictionary<string, object>>(),
                elapsed = (long)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds,
            });
        }
    }

    // A Test outcome: either a pre-gate status (404/409/400) or an answered PluginTestResult, readable
    // without an HTTP context.
    public sealed record TestOutcome(int Status, string? Error, PluginTestResult? Result)
    {
        /// <summary>
        /// Status 200 always comes with a result and no error, and the other factories always have
        /// no result, so ToHttpResult can switch on whether a result is present.
        /// </summary>
        public static TestOutcome Answered(PluginTestResult result) => new(200, null, result);

        public static TestOutcome NotFound(string? error = null) => new(404, error, null);

        public static TestOutcome Conflict(string error) => new(409, error, null);

        public static TestOutcome BadRequest(string error) => new(400, error, null);
    }

    // The HTTP answer of the Test routes: an answered result is a 200; otherwise the pre-gate status.
    private static IResult ToHttpResult(TestOutcome outcome) => outcome switch
    {
        { Result: { } result } => Ok(result),
        { Status: 409 } => Results.Conflict(new { error = outcome.Error }),
        { Status: 404, Error: not null } => Results.NotFound(new { error = outcome.Error }),
        { Status: 404 } => Results.NotFound(),
        _ => Results.BadRequest(new { error = outcome.Error }),
    };

    // The 200 shape a probed Test result answers with.
    private static IResult Ok(PluginTestResult result) =>
        Results.Ok(new
        {
            success = result.Success,
            summary = result.Summary,
            elapsed = (long)result.Elapsed.TotalMilliseconds,
            errors = result.Errors,
            diagnostics = result.Diagnostics,
        });
}
