using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Plugins;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Configuration;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Api;

/// <summary>
/// Backs the connection-test routes: resolves the loaded module for a type (404 when
/// none), unwraps the 'settings' half of the request body the way every other settings
/// write does, and runs the plugin's test (Bridge.md 2.10.12.3 and .4, 2.10.13).
///
/// Two entry points: one reads the instance id and the candidate settings from the raw
/// request body, the other takes them already unwrapped. The instance-scoped form is
/// for an instance that already exists: the stored instance id labels the probe and its
/// log frames and the stored type must answer 'type' - an instance cannot change type, and
/// probing it out from under the one it was configured as would report a kind nothing is
/// configured to be. The type-scoped form is for a plugin type that has no instance yet,
/// with the console's candidate settings as the only input. One engine serves both, which
/// is the create-then-test flow byte-for-byte rather than approximately.
///
/// Instance-scoped prefill: when the candidate settings carry a secret field empty - the
/// console's edit form ships an empty control for every protected field, because the wire
/// never carries a secret - the stored value is folded in before testing (2.10.13.8). The
/// form's own fields still win, so a test against freshly typed settings is unchanged.
/// </summary>
internal static class BridgeTestProbe
{
    /// <summary>The hard ceiling on one test, inside the range the capability advertises.</summary>
    internal static readonly TimeSpan Ceiling = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Tests the type's loaded module from the raw request body: the (possibly unsaved)
    /// settings under a 'settings' key and, optionally, the instance id under 'instanceId'.
    /// A body that is not JSON, or an instance id that is not a string, is a bad request.
    /// </summary>
    public static async Task<IResult> RunAsync(
        string typeName, string rawBody,
        BridgeConfigWriter writer, BridgeSupervisor manager,
        ILoggerFactory loggerFactory, CancellationToken requestAborted)
    {
        // Declared outside the try so that both catch blocks can return early and the values stay
        // definitely assigned after it.
        string? candidateSettingsJson;
        string? instanceId;
        try
        {
            (candidateSettingsJson, instanceId) = ReadBody(rawBody);
        }
        catch (JsonException ex)
        {
            // JsonException covers malformed JSON; FormatException is the one ReadBody raises for
            // a non-string instanceId.
            return Results.BadRequest(new { Error = $"Request body is not valid JSON: {ex.Message}" });
        }
        catch (FormatException ex)
        {
            return Results.BadRequest(new { Error = ex.Message });
        }

        return await RunAsync(typeName, instanceId, candidateSettingsJson, writer, manager,
            loggerFactory, requestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Tests the type's loaded module. With an instance id the probe is that instance's:
    /// the candidate settings are optional, and the stored instance id and type are reused
    /// so the labels and the type check match what the instance is configured as. With no
    /// instance id the candidate settings are required, labelled for the not-yet-saved
    /// instance they would create.
    /// </summary>
    public static async Task<IResult> RunAsync(
        string typeName, string? instanceId, string? candidateSettingsJson,
        BridgeConfigWriter writer, BridgeSupervisor manager,
        ILoggerFactory loggerFactory, CancellationToken requestAborted)
    {
        // The module check runs first, so an unknown type answers 404 even when the body also
        // names a bad instance.
        if (!manager.GetModules().TryGetValue(typeName, out var module))
        {
            return Results.NotFound(new
            {
                Error = $"No plugin loaded on this host answers to the type '{typeName}'; " +
                        "there is nothing to probe with."
            });
        }

        if (instanceId == null)
        {
            // With no instance there is nothing stored to fall back on, so absent settings are
            // rejected rather than tested as "{}".
            if (candidateSettingsJson == null)
            {
                return Results.BadRequest(new
                {
                    Error = "Candidate settings are required to test a plugin type before an " +
                            "instance of it has been created."
                });
            }
            // The synthetic id, e.g. "(new OpcPlugin)", labels the probe and its log frames for an
            // instance that does not exist yet.
            return await RunProbeAsync(module, typeName, NewInstanceProbeId(typeName),
                candidateSettingsJson, loggerFactory, requestAborted).ConfigureAwait(false);
        }

        // Reads the stored type, so the type check below compares against what the instance is
        // configured as, not what the caller claims.
        var (exists, type) = await writer
            .GetInstanceTypeAsync(instanceId, requestAborted).ConfigureAwait(false);
        if (!exists)
            return Results.NotFound();

        if (type == null)
        {
            return Results.Conflict(new
            {
                Error = $"Bridge instance '{instanceId}' has no plugin type set; there is nothing to probe. " +
                        "A type cannot be added later: remove the instance and add it again with one."
            });
        }
        // Ordinal compare: a type name differing only in case is refused as a different plugin.
        if (!string.Equals(type, typeName, StringComparison.Ordinal))
        {
            return Results.Conflict(new
            {
                Error = $"Bridge instance '{instanceId}' is a '{type}' instance, not '{typeName}'. Test it under " +
                        $"its own plugin type."
            });
        }

        var json = await writer.GetInstanceSettingsAsJsonAsync(instanceId, requestAborted).ConfigureAwait(false);
        // The instance can vanish between the type read and this read; that race answers 404 as
        // well.
        if (json == null)
            return Results.NotFound();

        // The body's settings are optional: omitting them (or an empty body) tests what is
        // already saved - the "Test connection" button the edit form offers without any
        // input controls.
        JsonObject? stored = (JsonNode.Parse(json, null, ConfigurationJson.ReadOptions) as JsonObject)
            ?["Settings"] as JsonObject;
        if (candidateSettingsJson == null)
        {
            // A stored instance without a Settings object tests with an empty object rather than
            // failing.
            candidateSettingsJson = stored?.ToJsonString() ?? "{}";
        }
        else
        {
            // A candidate that parses but is not an object (an array, a number) skips the prefill
            // and is passed through unchanged.
            var settingsNode = JsonNode.Parse(candidateSettingsJson) as JsonObject;
            if (settingsNode != null)
            {
                // Prefill the secret fields the client left empty from the stored values -
                // a bounded walk over the same secret paths the file endpoint redacts, so
                // testing edited-but-unsaved settings never needs the secret retyped.
                SecretFields.CarryStored(settingsNode, stored,
                    BridgePluginService.SecretKeysOf(module));
                // Re-serialized so the probe sees the folded-in stored secrets, not the raw
                // candidate text.
                candidateSettingsJson = settingsNode.ToJsonString();
            }
        }

        // The stored type goes forward; it equals typeName here, since any mismatch returned
        // above.
        return await RunProbeAsync(module, type, instanceId, candidateSettingsJson, loggerFactory,
            requestAborted).ConfigureAwait(false);
    }

    public static string NewInstanceProbeId(string typeName) => $"(new {typeName})";

    static async Task<IResult> RunProbeAsync(
        IBridgePluginModule module,
        string type,
        string id,
        string candidateSettingsJson,
        ILoggerFactory loggerFactory,
        CancellationToken requestAborted)
    {
        // Checked after settings are resolved, so a non-testable plugin still gets the 404 and 409
        // answers first.
        if (module is not ITestablePlugin<IBridgePluginContext> testable)
        {
            return Results.BadRequest(new
            {
                Error = $"Plugin '{type}' does not implement connection testing and cannot be probed."
            });
        }

        var startedAt = DateTimeOffset.UtcNow;
        BridgeProbeContext context;
        try
        {
            // Construction binds the settings; a candidate that fails to bind is reported as a
            // failed test with 200, not as an HTTP error.
            context = new BridgeProbeContext(id, candidateSettingsJson, loggerFactory);
        }
        catch (Exception ex) // a schema-invalid candidate - the whole test fails, deterministically
        {
            return Ok(PluginTestResult.WillNotBind(
                DateTimeOffset.UtcNow - startedAt, ex.Message));
        }

        // The ceiling is enforced from outside the plugin (2.10.9.4) over the request's own
        // abort, so a plugin that ignores its token still cannot wedge the request.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        // Example: with the 30 s ceiling, a test still running at 30 s has its token cancelled and
        // reports TimedOut.
        cts.CancelAfter(Ceiling);
        try
        {
            return Ok(await testable.TestAsync(context, cts.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (!requestAborted.IsCancellationRequested)
        {
            // The probe's own ceiling fired: a failed test, with the phase named.
            return Ok(PluginTestResult.TimedOut(Ceiling, DateTimeOffset.UtcNow - startedAt));
        }
        // The request abort re-raises: the caller is gone and a timeout body would lie to nobody.
    }

    /// <summary>The result as the wire's camelCase body - the seam between abstraction and API.</summary>
    private static IResult Ok(PluginTestResult result) => Results.Ok(new
    {
        success = result.Success,
        summary = result.Summary,
        elapsedMs = (long)result.Elapsed.TotalMilliseconds,
        errors = result.Errors.Select(e => new { criterion = e.Criterion, detail = e.Detail, field = e.Field }),
        diagnostics = result.Diagnostics
    });

    /// <summary>
    /// Unwraps the side-by-side body into its raw JSON parts - the same "Settings" key every
    /// other settings write reads (PATCH /bridge/config/instances/{id}/settings). A missing
    /// or empty body yields nulls: test what is saved (2.10.12.3).
    /// </summary>
    static (string? candidateSettingsJson, string? instanceId) ReadBody(string rawBody)
    {
        // Whitespace counts as empty, so a body of only spaces or newlines tests the saved
        // settings.
        if (string.IsNullOrWhiteSpace(rawBody))
            return (null, null);

        var root = JsonNode.Parse(rawBody);
        // Lower-case keys are tried first; "Settings" is read only when "settings" is absent or
        // JSON null.
        var settings = root?["settings"] ?? root?["Settings"];
        // An instance id, when present, must be a JSON string.
        var instanceId = root?["instanceId"] ?? root?["InstanceId"];
        // A JSON null instanceId leaves the node null and passes as absent; a number, object or
        // bool is refused.
        if (instanceId != null && (instanceId is not JsonValue val || val.GetValueKind() != JsonValueKind.String))
            throw new FormatException("instanceId must be a string.");

        // GetValue<string> cannot throw here, since the kind was checked to be String above.
        return (settings?.ToJsonString(), instanceId?.GetValue<string>());
    }
}
