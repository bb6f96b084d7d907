/*
 * Exposes administrator-only agent tools that create, edit, start, stop, test and remove egress
 * instances and edit this Bridge's Atlas connection, and each tool answers in plain text. GetTools
 * wraps private methods as AI functions. Each method checks its arguments, reads the current
 * record or settings where omitted values must be kept, then hands the write to
 * BridgeConfigWriter, BridgeTestProbe or AtlasAppEndpoints. Writer calls return a WriteResult that
 * Refused turns into words. Probe and Atlas calls return an IResult that Unpack splits into status
 * and JSON body and Describe renders. The only state is the injected services, which every tool
 * shares.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Selravo.Bridge.Api;
using Selravo.Bridge.App;
using Selravo.Bridge.Plugins;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Auth;

namespace Selravo.Bridge.Infrastructure.Agent;

/// <summary>
/// The write half of the Agent's Bridge tools. It covers the egress instances and this Bridge's Atlas
/// connection. The writes go through the same BridgeConfigWriter, BridgePluginService and Atlas endpoints that
/// the console uses.
///
/// Security: this provider carries the administrator role, so only a caller who holds it is offered these
/// tools. A test report and a probe's exception message are masked by BridgeToolProvider.MaskSecrets before
/// they leave the process, since a plugin trace can echo a credential.
/// </summary>
public sealed class BridgeWriteToolProvider : IToolProvider
{
    /// <summary>
    /// The single role string behind RequiredRole; none of the tool methods checks a role again.
    /// </summary>
    private const string AdminRole = "pulse:administrator";

    /// <summary>
    /// Services injected once and shared by every tool call on this provider.
    /// </summary>
    private readonly BridgeConfigWriter _config;
    private readonly BridgeSupervisor _manager;
    private readonly BridgePluginService _plugins;
    private readonly HostSettingsWriter _hostSettings;
    private readonly BridgeOptions _options;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// A fixed identifier for the provider, separate from the tool names in GetTools.
    /// </summary>
    public string Name => "BridgeWriteToolProvider";

    /// <summary>
    /// The provider's own gate: every tool it returns carries the administrator role.
    /// </summary>
    public string RequiredRole => AdminRole;

    public BridgeWriteToolProvider(BridgeConfigWriter config, BridgeSupervisor manager, BridgePluginService plugins,
        HostSettingsWriter hostSettings, IOptions<BridgeOptions> options, ILoggerFactory loggerFactory)
    {
        _config = config;
        _manager = manager;
        _plugins = plugins;
        _hostSettings = hostSettings;
        // The options value is read once here, and every UpdateAtlas call reuses this snapshot.
        _options = options.Value;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Each call builds a fresh list, and each tool has an explicit name. AIFunctionFactory takes
    /// the parameter schema from the method signature and its Description attributes, and binds the
    /// CancellationToken from the invocation instead of exposing it as an argument. The description
    /// strings are all the agent is told about call order, such as add, configure, then start.
    /// </summary>
    public IEnumerable<AITool> GetTools()
    {
        return
        [
            AIFunctionFactory.Create(AddInstance, "AddInstance",
                "Create a new egress instance of a loaded plugin type (ListPlugins). The type is required and fixed for the instance's life: no tool changes it, so a different plugin means a new instance. The host mints its ID. It is created stopped; configure it with UpdateInstanceSettings, then start it with StartInstance."),
            AIFunctionFactory.Create(RemoveInstance, "RemoveInstance",
                "Permanently remove an egress instance and its configuration. The downstream destination itself is not touched."),
            AIFunctionFactory.Create(RenameInstance, "RenameInstance",
                "Change an egress instance's display name. Its ID is immutable, so everything that refers to it keeps resolving."),
            AIFunctionFactory.Create(UpdateInstance, "UpdateInstance",
                "Update an egress instance's name, description and, optionally, its whole settings in one write. Omitted fields keep their current value."),
            AIFunctionFactory.Create(UpdateInstanceSettings, "UpdateInstanceSettings",
                "Replace the settings JSON for an egress instance. Read GetInstanceSettings and GetInstanceSettingsSchema first."),
            AIFunctionFactory.Create(StartInstance, "StartInstance",
                "Start an egress instance: enable it, so the plugin is loaded and its subscriptions open."),
            AIFunctionFactory.Create(StopInstance, "StopInstance",
                "Stop an egress instance: disable it, so its subscriptions close and the plugin is unloaded."),
            AIFunctionFactory.Create(TestInstance, "TestInstance",
                "Probe an egress instance's downstream connection without going live, from its saved settings or from candidate settings. Requires the plugin to support testing (ListPlugins)."),
            AIFunctionFactory.Create(UpdateAtlas, "UpdateAtlas",
                "Update this Bridge's Atlas connection: its address and its Authentication mode (Off, Host or Custom), "
                + "client id and identity provider. Omitted values keep their current setting. The client secret cannot "
                + "be set here: it is set in the Bridge UI, and the stored one is always kept and never returned.")
        ];
    }

    // ----- Bridge instances -----

    private async Task<string> AddInstance(
    [Description("Plugin type name, from ListPlugins, e.g. Microsoft.SqlServer, MQTT, IETF.Http")] string type,
    [Description("Display name for the instance. Not an identity: two instances may share one.")] string name,
    [Description("What this instance is for, in the operator's words. Optional.")] string? description = null,
    [Description("The plugin's settings JSON, the same shape GetInstanceSettings returns. Omit to start from the host's default settings.")] string? settingsJson = null,
    CancellationToken ct = default)
    {
        // ForCreate returns null for an acceptable type, otherwise the refusal text. The type is
        // checked before the name, so a request wrong in both reports the type.
        var typeRefusal = PluginTypeRule.ForCreate(type);
        if (typeRefusal != null) return "Not created: " + typeRefusal;
        if (string.IsNullOrWhiteSpace(name)) return "Not created: Name is required.";

        // The writer takes the name before the type, the reverse of this method's parameters. The
        // new ID comes back in result.Id.
        var result = await _config.AddInstanceAsync(name, type, description, settingsJson, ct);
        return result.Success
            ? $"Instance '{result.Id}' created (name '{name}', type '{type}'). It is stopped. The ID is minted by the host " +
              "and immutable. Use UpdateInstanceSettings to configure it, then StartInstance to start it."
            : "Not created: " + result.Message;
    }

    /// <summary>
    /// There is no local existence check: a missing ID comes back as a NotFound WriteResult, and
    /// Refused adds the ListInstances hint.
    /// </summary>
    private async Task<string> RemoveInstance(
    [Description("The egress instance ID to remove")] string id,
    CancellationToken ct = default)
    {
        var result = await _config.RemoveInstanceAsync(id, ct);
        return result.Success
            ? $"Instance '{id}' removed. The downstream destination was not touched."
            : Refused(result);
    }

    private async Task<string> RenameInstance(
    [Description("The egress instance ID (immutable, this is not what changes)")] string id,
    [Description("New display name. Two instances may share one.")] string name,
    CancellationToken ct = default)
    {
        // A blank or whitespace name is refused here, before any read or write.
        if (string.IsNullOrWhiteSpace(name)) return "Not renamed: Name is required.";

        // The record is read first so that the current description can be written back unchanged
        // alongside the new name.
        var current = await _config.GetInstanceRecordAsync(id, ct);
        if (!current.Found) return "Bridge instance '" + id + "' not found. Use ListInstances to see valid IDs.";

        // Rename is the name-and-description path, so the settings stay untouched.
        var secrets = await _plugins.SecretKeysForInstanceAsync(_config, id, ct);
        // The secret keys are passed on this write as on every other record or settings write in
        // this class.
        var result = await _config.UpdateRecordAsync(id, name, current.Description, null, ct, secrets);
        // The reply shows the trimmed name, not the raw argument.
        return result.Success ? $"Instance '{id}' renamed to '{name.Trim()}'. Its ID is unchanged." : Refused(result);
    }

    private async Task<string> UpdateInstance(
    [Description("The egress instance ID")] string id,
    [Description("New display name. Omit to keep the current one.")] string? name = null,
    [Description("New description. Omit to keep the current one; an empty string clears it.")] string? description = null,
    [Description("The plugin's complete settings JSON. Omit to leave the settings alone. Secrets read back blank: leave a secret blank to keep the stored one, or set it to null to clear it.")] string? settingsJson = null,
    CancellationToken ct = default)
    {
        // The existing record supplies the values for omitted fields, so a missing instance is
        // reported before any write.
        var current = await _config.GetInstanceRecordAsync(id, ct);
        if (!current.Found) return "Instance '" + id + "' not found. Use ListInstances to see valid IDs.";

        var secrets = await _plugins.SecretKeysForInstanceAsync(_config, id, ct);
        var result = await _config.UpdateRecordAsync(id, name ?? current.Name ?? "", description ?? current.Description,
            settingsJson, ct, secrets);
        return result.Success
            ? $"Instance '{id}' updated. The running plugin picks up the change without a restart."
            : Refused(result);
    }

    private async Task<string> UpdateInstanceSettings(
    [Description("The egress instance ID")] string id,
    [Description("The plugin's complete settings JSON, as GetInstanceSettings returns it. Read GetInstanceSettingsSchema for the fields. Secrets read back blank: leave a secret blank to keep the stored one, or set it to null to clear it.")] string settingsJson,
    CancellationToken ct = default)
    {
        // There is no existence check before the save. A missing instance surfaces through the
        // WriteResult and Refused.
        var secrets = await _plugins.SecretKeysForInstanceAsync(_config, id, ct);
        var result = await _config.SaveInstanceSettingsAsync(id, settingsJson, ct, secrets);
        return result.Success
            ? $"Settings saved for '{id}'. The running plugin picks up the change without a restart."
            : Refused(result);
    }

    private async Task<string> StartInstance(
    [Description("The egress instance ID to start")] string id,
    CancellationToken ct = default)
    {
        // Starting is only setting the enabled flag; the returned states follow from the host
        // acting on it.
        var result = await _config.SetEnabledAsync(id, true, ct);
        return result.Success
            ? $"Instance '{id}' started. It reads Starting until the plugin is loaded, then Connecting, Running, " +
              "Connection Fault or Config Fault; GetInstanceStatus shows the status and the reason for it."
            : Refused(result);
    }

    private async Task<string> StopInstance(
    [Description("The egress instance ID to stop")] string id,
    CancellationToken ct = default)
    {
        // Stopping clears the same enabled flag that StartInstance sets.
        var result = await _config.SetEnabledAsync(id, false, ct);
        return result.Success
            ? $"Instance '{id}' stopped. It reads Stopping while the plugin unloads, then Stopped."
            : Refused(result);
    }

    private async Task<string> TestInstance(
    [Description("The egress instance ID")] string id,
    [Description("Candidate settings JSON to test instead of the saved ones, the same shape UpdateInstanceSettings takes. Omit to test what is saved. A secret left blank uses the stored one.")] string? settingsJson = null,
    CancellationToken ct = default)
    {
        // Only the type is needed here. A missing instance is reported before the candidate JSON
        // is parsed.
        var current = await _config.GetInstanceTypeAsync(id, ct);
        if (!current.Found)
            return "Instance '" + id + "' not found. Use ListInstances to see valid IDs.";

        // Candidate settings may arrive inside their record's Settings envelope; only the settings are probed.
        // With nothing given the stored settings are probed as they are.
        string? candidate = null;
        // Null, empty or whitespace input leaves candidate null, so the probe uses the saved
        // settings.
        if (!string.IsNullOrWhiteSpace(settingsJson))
        {
            try
            {
                // "Settings" is tried before "settings"; anything else is probed whole. For
                // example, {"Settings":{"Url":"x"}} becomes {"Url":"x"}, {"Url":"x"} stays as it
                // is, and an array is passed through unchanged. The literal null parses to null,
                // which leaves candidate null and so tests the saved settings.
                var parsed = JsonNode.Parse(settingsJson);
                var settings = (parsed as JsonObject)?["Settings"] ?? (parsed as JsonObject)?["settings"] ?? parsed;
                candidate = settings?.ToJsonString();
            }
            catch (JsonException ex)
            {
                // Invalid JSON is reported before the type check runs, so an untyped record with
                // bad candidate JSON reports the JSON error.
                return "Invalid JSON: " + ex.Message + ". Correct the JSON and try again.";
            }
        }

        // A record stored without a type has nothing to test.
        if (current.Type == null)
            return $"Test could not run: Bridge instance '{id}' has no plugin type set, so there is nothing to probe. "
                + "A type cannot be added later: remove the instance and add it again with one.";

        IResult? result;
        try
        {
            // The probe reports through an IResult, the same result type the Atlas save returns,
            // so both share Unpack and Describe.
            result = await BridgeTestProbe.RunAsync(current.Type, id, candidate, _config, _manager, _loggerFactory, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this call's own token propagates. An OperationCanceledException
            // raised for any other reason falls to the general catch and is reported as a failed
            // probe.
            throw;
        }
        catch (Exception ex)
        {
            // Only the message is masked; the exception type name is shown as it is.
            return $"Test could not run: the plugin's probe threw {ex.GetType().Name}: {BridgeToolProvider.MaskSecrets(ex.Message)}";
        }

        var (status, body) = Unpack(result);
        // A non-200 status, or a 200 with no body, is rendered by Describe instead of being read
        // as a test report.
        if (status != StatusCodes.Status200OK || body is not { } test)
            return "Test could not run: " + Describe(status, body);

        // The report is read by camelCase names because Unpack serialises with web defaults. It
        // needs success, elapsedMs, summary and errors. An example first line is "Test failed in
        // 120 ms: ..." followed by one indented line per error.
        var success = test.GetProperty("success").GetBoolean();
        var report = new List<string> { $"Test {(success ? "passed" : "failed")} in {test.GetProperty("elapsedMs").GetInt64()} ms: {test.GetProperty("summary").GetString()}" };
        foreach (var error in test.GetProperty("errors").EnumerateArray())
        {
            // The field name is optional and shown in brackets only when it is a string.
            var field = error.TryGetProperty("field", out var f) && f.ValueKind == JsonValueKind.String ? $" ({f.GetString()})" : "";
            report.Add($"  - {error.GetProperty("criterion").GetString()}{field}: {error.GetProperty("detail").GetString()}");
        }
        // Diagnostics are optional. Each entry is rendered as its name and its JsonElement text,
        // which is the bare value for a string and raw JSON for objects or arrays.
        if (test.TryGetProperty("diagnostics", out var diagnostics) && diagnostics.ValueKind == JsonValueKind.Object)
            foreach (var point in diagnostics.EnumerateObject())
                report.Add($"  {point.Name}: {point.Value}");

        // The whole report is masked once at the end, since error details and diagnostics can
        // carry values taken from the settings.
        return BridgeToolProvider.MaskSecrets(string.Join("\n", report));
    }

    // ----- The Atlas connection -----

    private async Task<string> UpdateAtlas(
        [Description("Hostname or IP address of the Atlas. Omit to keep the current one.")] string? host = null,
        [Description("Port Atlas listens on (4551 plaintext, 4552 TLS). Omit to keep the current one.")] int? port = null,
        [Description("Reach Atlas over HTTPS. Omit to keep the current setting.")] bool? useTls = null,
        [Description("Authentication mode, exactly one of Off, Host or Custom. Off: Atlas does not require sign-in. "
                   + "Host: use this Bridge's own identity. Custom: use the client id and identity provider below. "
                   + "Omit to keep the stored mode.")] string? authMode = null,
        [Description("Client id for Custom authentication. Omit to keep the current one; an empty string clears it.")] string? clientId = null,
        [Description("Host of the identity provider (Pulse) for Custom authentication. Omit to keep the current one; an empty string clears it.")] string? identityProviderHost = null,
        [Description("Port of the identity provider. Omit to keep the current one.")] int? identityProviderPort = null,
        [Description("Reach the identity provider over HTTPS. Omit to keep the current setting.")] bool? identityProviderUseTls = null,
        CancellationToken ct = default)
    {
        // The current connection settings supply every value the caller omitted.
        var current = AtlasAppEndpoints.Read(_hostSettings, _options, null);

        AtlasConnectionAuthEditDto? authEdit = null;
        // The auth section is built only when at least one auth argument is given; otherwise Auth
        // stays null and the edit carries no auth section.
        if (authMode != null || clientId != null || identityProviderHost != null
            || identityProviderPort != null || identityProviderUseTls != null)
        {
            // A mode change is measured by the host's own rule before anything is written.
            ConnectionAuthMode? mode = null;
            if (authMode != null)
            {
                // The preview copies the request body's Auth.Mode shape, so the host's own request
                // rule judges the mode string. The paths come from AtlasConnectionEditDto, so a
                // refusal names the same field the console would name.
                var preview = new JsonObject
                {
                    ["Auth"] = new JsonObject { ["Mode"] = authMode },
                };
                var refusal = ConnectionAuthModeFields.RefuseForRequest(
                    preview, ConnectionAuthModeFields.PathsOf(typeof(AtlasConnectionEditDto)));
                if (refusal != null)
                    return $"Not saved: {refusal.Message} (field {refusal.Field})";

                // Parsing runs only after the rule has accepted the string. ignoreCase lets any
                // casing through that the rule allows.
                mode = Enum.Parse<ConnectionAuthMode>(authMode, ignoreCase: true);
            }

            // Mode stays null when only client or identity provider values were given. ClientId
            // and Host take an empty string as given, which clears them, while null falls back to
            // the stored value.
            authEdit = new AtlasConnectionAuthEditDto
            {
                Mode = mode,
                ClientId = clientId ?? current.Auth.ClientId,
                IdP = new AtlasConnectionIdPEditDto
                {
                    Host = identityProviderHost ?? current.Auth.IdP.Host,
                    Port = identityProviderPort ?? current.Auth.IdP.Port,
                    UseTls = identityProviderUseTls ?? current.Auth.IdP.UseTls,
                },
            };
        }

        // Each top-level field merges with the current value in the same way. The edit has no
        // client secret field, which matches the tool description.
        var edit = new AtlasConnectionEditDto
        {
            Host = host ?? current.Host,
            Port = port ?? current.Port,
            UseTls = useTls ?? current.UseTls,
            Auth = authEdit,
        };
        // The save goes through the same Atlas endpoint handler the console calls, and its IResult
        // is rendered like a probe result.
        var response = await AtlasAppEndpoints.SaveAsync(edit, _hostSettings, _options, ct);
        var (status, body) = Unpack(response);
        // Any non-200 status is a refusal, and Describe supplies its wording.
        if (status != StatusCodes.Status200OK)
            return "Not saved: " + Describe(status, body);

        // restartRequired is optional in the reply; a missing body or property counts as false, so
        // no restart note is added.
        var restartRequired = body is { } envelope
            && envelope.TryGetProperty("restartRequired", out var r) && r.GetBoolean();
        var suffix = restartRequired
            ? " Restart Bridge to move the value hubs to the new Atlas address. The lookups, the connection status "
              + "and Authentication already use the saved settings."
            : "";
        return "Atlas connection saved." + suffix;
    }

    // ----- Plumbing: render the host's own results. -----

    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A result the host's own console can act on, in words rather than a status code: a missing record reads
    /// not found, a rejection echoes the host's reason.
    /// </summary>
    private static string Refused(WriteResult result)
        => result.FailureKind == WriteFailureKind.NotFound
            ? result.Message + " Use ListInstances to see valid IDs."
            : "Not saved: " + result.Message;

    /// <summary>
    /// Turns an endpoint IResult into a status and a JSON body that the tool methods can read like
    /// a wire response.
    /// </summary>
    private static (int Status, JsonElement? Body) Unpack(IResult result)
    {
        // A result that carries no status code is taken as 200.
        var status = (result as IStatusCodeHttpResult)?.StatusCode ?? StatusCodes.Status200OK;
        var value = (result as IValueHttpResult)?.Value;
        // The value is serialised by its runtime type with web defaults, which gives camelCase
        // names; TestInstance and UpdateAtlas read properties by those names.
        return (status, value is null
            ? null
            : JsonSerializer.SerializeToElement(value, value.GetType(), WireJson));
    }

    /// <summary>
    /// A failed call's body in words: the handlers write problem envelopes whose detail names the refusal,
    /// and validation failures carry error plus field. A 404 with no body is a record that does not exist.
    /// </summary>
    private static string Describe(int status, JsonElement? body)
    {
        // With no body, only a 404 gets words, "not found."; every other status reads as "HTTP"
        // plus the code.
        if (body is not { } e)
            return status == StatusCodes.Status404NotFound ? "not found." : $"HTTP {status}.";

        // A bare string body is the message itself.
        if (e.ValueKind == JsonValueKind.String)
            return e.GetString() ?? $"HTTP {status}.";

        // Arrays, numbers and other non-object bodies fall back to the status code.
        if (e.ValueKind != JsonValueKind.Object)
            return $"HTTP {status}.";

        // error wins over detail when both are present. For example, {"error":"Port out of
        // range","field":"Port"} reads "Port out of range (field Port)".
        if (e.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
            return e.TryGetProperty("field", out var field) && field.ValueKind == JsonValueKind.String
                ? error.GetString() + " (field " + field.GetString() + ")"
                : error.GetString()!;

        // This is the problem-envelope case, where detail carries the refusal.
        if (e.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
            return detail.GetString()!;

        // An object with neither a string error nor a string detail gives only the status.
        return $"HTTP {status}.";
    }
}
