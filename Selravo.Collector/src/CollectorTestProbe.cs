using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Selravo.Collector.Abstractions;
using Selravo.Core.API;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector;

/// <summary>
/// Runs the collector plugin test endpoints' probe: looks up the collector's
/// configured instance (or starts from candidate settings for the create tab), builds its
/// candidate configuration (the posted settings with the stored secrets carried forward, or
/// the stored settings when nothing is posted), and drives <see cref="ICollectorPluginModule.TestAsync"/> under a
/// ceiling.
/// </summary>
internal static class CollectorTestProbe
{
    /// <summary>
    /// The longest a test is allowed to run before the host stops waiting for its answer.
    /// </summary>
    internal static readonly TimeSpan Ceiling = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The probe's decision before it becomes HTTP. StatusCode picks the response in ToHttp; Error
    /// feeds 400 and 409 bodies, Result feeds the 200 body, and a 404 carries neither to the
    /// client.
    /// </summary>
    internal sealed record Outcome(
        int StatusCode,
        string? Error = null,
        PluginTestResult? Result = null);

    public static async Task<IResult> RunAsync(
        string typeName,
        JsonElement? candidateSettings,
        string? instanceId,
        ConfigService config,
        PluginService plugins,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        CancellationToken requestAborted)
    {
        // Probing and the HTTP mapping stay separate so ProbeAsync can be called on its own and
        // its outcome read before any response is shaped.
        var outcome = await ProbeAsync(
            typeName, candidateSettings, instanceId, config, plugins, loggerFactory, requestAborted);
        return ToHttp(outcome);
    }

    /// <summary>
    /// Resolves the probe's candidate configuration and runs it, reporting the whole decision
    /// as an <see cref="Outcome"/> rather than an <see cref="IResult"/>, so a caller can read
    /// whether the test ran at all before anything is turned into HTTP.
    /// </summary>
    /// <param name="typeName">The collector plugin type being tested.</param>
    /// <param name="candidateSettings">
    /// Candidate settings posted to the endpoint. Required before a collector of the type
    /// exists (the create tab); optional after, where it replaces the stored settings with
    /// their secrets carried forward.
    /// </param>
    /// <param name="instanceId">The collector the test is for, or <c>null</c> for the create tab.</param>
    /// <param name="config">The host configuration service.</param>
    /// <param name="plugins">The plugin host service.</param>
    /// <param name="loggerFactory">The host logger factory, wrapped for plugin code's use.</param>
    /// <param name="requestAborted">
    /// Cancellation of the caller -- its request going away. Deliberately not confused with
    /// the ceiling: an abandoned probe cancels straight through to the plugin call.
    /// </param>
    public static async Task<Outcome> ProbeAsync(
        string typeName,
        JsonElement? candidateSettings,
        string? instanceId,
        ConfigService config,
        PluginService plugins,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        CancellationToken requestAborted)
    {
        var module = plugins.TryGetModule(typeName);
        if (module is null)
        {
            return new Outcome(
                StatusCodes.Status404NotFound,
                $"Plugin type '{typeName}' is not loaded on this host; there is nothing to probe with.");
        }

        string candidateJson;

        // A null instance id means the create tab, where posted settings are the only source of
        // configuration.
        if (instanceId is null)
        {
            // The create tab: nothing persisted to take the stored settings from.
            if (candidateSettings is not { } posted)
            {
                return new Outcome(
                    StatusCodes.Status400BadRequest,
                    "Candidate settings are required to test a plugin type before a collector " +
                    "of it has been created.");
            }

            // No instance exists yet, so the plugin gets a synthetic id such as "(new X)" for type
            // X and runs against the posted settings unchanged, with nothing stored to carry
            // secrets from.
            return await RunProbeAsync(
                module, typeName, NewInstanceProbeId(typeName), posted.GetRawText(),
                loggerFactory, config.CertificatesPath, requestAborted);
        }

        var instance = config.Configs.FirstOrDefault(c => c.Id == instanceId);
        if (instance is null)
        {
            return new Outcome(StatusCodes.Status404NotFound);
        }

        // Checked before the type comparison, so an untyped collector gets this explanation rather
        // than a type-mismatch message.
        if (instance.Type is null)
        {
            return new Outcome(
                StatusCodes.Status409Conflict,
                $"This collector has no plugin type set. There is nothing to test. " +
                $"A type cannot be set after create: remove this collector and add a new one.");
        }

        // Ordinal comparison: a type name differing only in case is a different type here.
        if (!string.Equals(instance.Type, typeName, StringComparison.Ordinal))
        {
            return new Outcome(
                StatusCodes.Status409Conflict,
                $"Collector '{instanceId}' is of plugin type '{instance.Type}', not '{typeName}'. " +
                $"Test it under its own type.");
        }

        // The probe runs against the collector's proposed configuration: the posted settings
        // with its stored secrets carried forward, or its stored settings when nothing is
        // posted. Nothing is persisted and the running worker keeps its own settings.
        var stored = ExtractSettingsSubtree(
            await config.GetInstanceSettingsAsJsonAsync(instanceId, requestAborted));
        // With nothing posted, the stored settings are tested unchanged.
        candidateJson = stored;

        if (candidateSettings is { } posted2)
        {
            candidateJson = posted2.GetRawText();
            // A posted value that is not a JSON object is passed through raw, with no secrets
            // carried into it.
            if (JsonNode.Parse(candidateJson) is JsonObject posted)
            {
                // The carry-forward runs on the parsed object, so the re-serialised text sent to
                // the plugin includes the stored secrets.
                Selravo.Core.API.HostSettings.SecretFields.CarryStored(
                    posted, JsonNode.Parse(stored) as JsonObject, plugins.SecretKeysFor(instance.Type));
                candidateJson = posted.ToJsonString();
            }
        }

        return await RunProbeAsync(
            module, instance.Type, instanceId, candidateJson,
            loggerFactory, config.CertificatesPath, requestAborted);
    }

    /// <summary>
    /// The identifier a create-tab probe hands the plugin: there is no instance yet, so it
    /// names the type the probe is a new collector of.
    /// </summary>
    public static string NewInstanceProbeId(string typeName) =>
        "(new " + typeName + ")";

    private static async Task<Outcome> RunProbeAsync(
        ICollectorPluginModule module,
        string typeName,
        string id,
        string candidateJson,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        string certificatesPath,
        CancellationToken requestAborted)
    {
        // Checked after the instance checks, so a missing or mismatched collector reports that
        // first.
        if (module is not ITestablePlugin<ICollectorPluginContext> testable)
        {
            return new Outcome(
                StatusCodes.Status400BadRequest,
                $"Plugin type '{typeName}' does not support testing.");
        }

        using var context = new CollectorProbeContext(id, candidateJson, loggerFactory, certificatesPath);
        // Linked to the request so that either the caller leaving or the ceiling cancels the
        // plugin call.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        cts.CancelAfter(Ceiling);

        // Elapsed time for a timeout is measured from here, so it includes only the plugin call.
        var startedAt = DateTimeOffset.UtcNow;

        try
        {
            var testResult = await testable.TestAsync(context, cts.Token);
            return new Outcome(StatusCodes.Status200OK, Result: testResult);
        }
        catch (OperationCanceledException) when (!requestAborted.IsCancellationRequested)
        {
            // requestAborted did not fire, so the linked source was tripped by the ceiling.
            return new Outcome(
                StatusCodes.Status200OK,
                Result: PluginTestResult.TimedOut(Ceiling, DateTimeOffset.UtcNow - startedAt));
        }
    }

    /// <summary>
    /// Every status other than 200, 404 and 409 becomes a 400 carrying Error.
    /// </summary>
    private static IResult ToHttp(Outcome outcome) => outcome.StatusCode switch
    {
        StatusCodes.Status200OK => Ok(outcome.Result!),
        StatusCodes.Status404NotFound => TypedResults.NotFound(),
        StatusCodes.Status409Conflict => TypedResults.Conflict(new { error = outcome.Error! }),
        _ => TypedResults.BadRequest(new { error = outcome.Error! }),
    };

    private static IResult Ok(PluginTestResult result) => TypedResults.Ok(new
    {
        success = result.Success,
        summary = result.Summary,
        elapsedMs = (long)result.Elapsed.TotalMilliseconds,
        errors = ToWireErrors(result.Errors),
        diagnostics = result.Diagnostics,
    });

    /// <summary>
    /// The body of a stored instance's <c>.config.json</c> -- the <c>Selravo:{TypeUrl}</c>
    /// section <see cref="ConfigService"/> writes -- reduced to its <c>Settings</c> subtree
    /// raw. Missing, malformed or envelope-less content yields <c>{}</c>: no stored settings,
    /// so no carry-forward.
    /// </summary>
    private static string ExtractSettingsSubtree(string? wrappedJson)
    {
        if (wrappedJson is null)
        {
            return "{}";
        }

        try
        {
            // Also throws on an empty string, which the catch below turns into "{}".
            using var document = JsonDocument.Parse(wrappedJson);
            // The property name match is case-sensitive; an envelope whose key differs only in
            // case yields "{}".
            if (document.RootElement.TryGetProperty("Settings", out var subtree))
            {
                return subtree.GetRawText();
            }
        }
        catch (JsonException)
        {
            // Unreadable envelope: fall through to the empty subtree.
        }

        return "{}";
    }

    /// <summary>
    /// Copies the vocabulary in to the wire shape. The vocabulary's strings pass through in
    /// place, which is why the UI renders them verbatim.
    /// </summary>
    private static IReadOnlyList<object> ToWireErrors(IReadOnlyList<PluginTestError> errors) =>
        errors.Select(e => new { criterion = e.Criterion, detail = e.Detail, field = e.Field }).ToList();
}
