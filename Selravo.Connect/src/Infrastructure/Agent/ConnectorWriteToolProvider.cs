/*
 * Exposes write operations on connectors and Atlas connections as AI tools, and reports the
 * administrator role as required for all of them. Each tool is a private method that
 * AIFunctionFactory wraps, using the method's parameter descriptions. Tools acting on an existing
 * connector or Atlas look it up in ConfigService first. They return refusals and failed results as
 * plain text the model can act on. ConfigService does the persistence. PluginService supplies
 * per-type secret keys and auth-mode paths, and ConnectorProbeSupport runs tests with the
 * supervisor. Atlas edits check the auth mode, the identity provider port, any identity provider
 * move, the name and the alias, in that order, before saving.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Connect.Plugins;

namespace Selravo.Connect.Infrastructure.Agent;

public sealed class ConnectorWriteToolProvider : IToolProvider
{
  /// <summary>
  /// Role name that RequiredRole reports for every tool this provider returns.
  /// </summary>
  private const string AdminRole = "pulse:administrator";
  private readonly ConfigService _config;
  private readonly ConnectorSupervisor _manager;
  /// <summary>
  /// Supplies the secret keys and auth-mode JSON paths for a plugin type, used when connectors are
  /// created and their settings are saved.
  /// </summary>
  private readonly PluginService _plugins;
  /// <summary>
  /// Passed to ConnectorProbeSupport.TestAsync for logging during a test run.
  /// </summary>
  private readonly ILoggerFactory _loggerFactory;

  public ConnectorWriteToolProvider(ConfigService config, ConnectorSupervisor manager, PluginService plugins, ILoggerFactory loggerFactory)
  {
    _config = config;
    _manager = manager;
    _plugins = plugins;
    _loggerFactory = loggerFactory;
  }

  public string Name => "ConnectorWriteToolProvider";
  public string? RequiredRole => AdminRole;

  /// <summary>
  /// Tool names are given explicitly rather than taken from the method names. The description
  /// strings are the text the model reads to choose a tool and fill its arguments. A new list is
  /// built on every call.
  /// </summary>
  public IEnumerable<AITool> GetTools() =>
  [
    AIFunctionFactory.Create(AddConnector,
      "AddConnector",
      "Create a new connector instance running the given plugin type, which is required and cannot be changed afterwards. Returns the generated instance ID."),
    AIFunctionFactory.Create(RemoveConnector,
      "RemoveConnector",
      "Permanently remove a connector instance and its configuration."),
    AIFunctionFactory.Create(RenameConnector,
      "RenameConnector",
      "Change a connector instance's display name. Its ID and its alias are immutable, so every binding path and route keeps resolving."),
    AIFunctionFactory.Create(StartConnector,
      "StartConnector",
      "Enable a connector instance: the plugin is materialised and starts advertising to its Atlases."),
    AIFunctionFactory.Create(StopConnector,
      "StopConnector",
      "Disable a connector instance: the plugin is unloaded and stops advertising."),
    AIFunctionFactory.Create(UpdateConnectorSettings,
      "UpdateConnectorSettings",
      "Replace the settings JSON for a connector instance. Retrieve the current schema with GetConnectorSettingsSchema before calling this. A connection's Authentication Mode must be exactly Off, Host or Custom."),
    AIFunctionFactory.Create(SetConnectorAtlases,
      "SetConnectorAtlases",
      "Set which Atlas instances this connector advertises to. Pass a comma-separated list of Atlas IDs, or empty to advertise to all."),
    AIFunctionFactory.Create(TestConnector,
      "TestConnector",
      "Probe a connector instance's upstream connection using its saved settings, without going live. Requires the plugin to implement ITestablePlugin<IConnectorPluginContext>."),
    AIFunctionFactory.Create(AddAtlas,
      "AddAtlas",
      "Add a new Atlas connection target with a display name. It authenticates as this host (Host) until changed. Configure its address and authentication separately with UpdateAtlas."),
    AIFunctionFactory.Create(UpdateAtlas,
      "UpdateAtlas",
      "Update an Atlas connection: name, alias, address, reconnect delay and authentication (mode Off, Host or Custom, client id, identity provider). The client secret is not set here: the operator enters it in the Atlases screen, and the stored one is kept. Renaming updates references in every connector that advertises to it."),
    AIFunctionFactory.Create(RemoveAtlas,
      "RemoveAtlas",
      "Remove an Atlas connection. Any connectors advertising to it lose the reference."),
  ];

  private async Task<string> AddConnector(
    [Description("Plugin type name, e.g. IETF.Http, Selravo.Historian, Microsoft.SqlServer. Required, and fixed for the life of the instance: to run another plugin, remove the connector and add a new one.")] string type,
    [Description("Display name for the instance. Not an identity - two instances may share one.")] string? name = null,
    [Description("Immutable human-readable alias used as the first segment of Atlas binding paths. Omit to derive one from the name. Must not contain / : { } [ ]")] string? alias = null)
  {
    // The type's auth-mode paths go in at creation, so the new instance's settings are handled by
    // the same rules as later saves.
    var result = await _config.AddConnectorAsync(type, name, alias, authModePaths: _plugins.AuthModePathsFor(type));
    var instance = result.Instance;
  
    // A null Instance means creation was refused, and Error carries the reason that is passed back
    // to the model.
    if (instance == null)
      return "Could not create the connector: " + result.Error;
    
    return $"Connector '{instance.Id}' created (name '{instance.Name}', alias '{instance.Alias}') with type " +
           $"'{instance.Type}'. The ID and the type are fixed. Use " +
           $"UpdateConnectorSettings to configure it, then StartConnector to enable it.";
  }

  private async Task<string> RemoveConnector(
    [Description("The connector instance ID to remove")] string id)
  {
    // The lookup lets a missing ID get a clear not-found message before RemoveConnectorAsync is
    // called.
    var resolved = _config.FindById(id);
    if (resolved == null)
      return $"Connector '{id}' not found.";

    // No result of the removal is read, so success is reported whenever the call completes without
    // throwing.
    await _config.RemoveConnectorAsync(id);
    return $"Connector '{id}' removed.";
  }

  private async Task<string> RenameConnector(
    [Description("The connector instance ID (immutable - this is not what changes)")] string id,
    [Description("New display name. Two instances may share one; the ID and alias are untouched.")] string name)
  {
    var resolved = _config.FindById(id);
    if (resolved == null)
      return $"Connector '{id}' not found.";

    // Only the display name is passed, so the ID and alias stay as they were, as the returned text
    // states.
    var success = await _config.SetConnectorNameAsync(id, name);
    return success
      ? $"Connector '{id}' renamed to '{name}'. Its ID and alias are unchanged, so every binding path still resolves."
      : $"Failed to rename connector '{id}'.";
  }

  private Task<string> StartConnector(
    [Description("The connector instance ID")] string id) => SetEnabledAsync(id, true);

  private Task<string> StopConnector(
    [Description("The connector instance ID")] string id) => SetEnabledAsync(id, false);

  /// <summary>
  /// Shared by StartConnector and StopConnector. The nested conditional chooses the failure text
  /// first, then the enabled or disabled text describing the statuses the connector passes through.
  /// </summary>
  private async Task<string> SetEnabledAsync(string id, bool enabled)
  {
    var resolved = _config.FindById(id);
    if (resolved == null)
      return $"Connector '{id}' not found.";

    var success = await _config.SetConnectorEnabledAsync(id, enabled);
    return success 
      ? enabled 
        ? $"Connector '{id}' enabled. It reads Starting until the plugin is deployed, then Running, Connecting, Connection Fault or Config Fault; GetConnector shows the status and the reason for it." 
        : $"Connector '{id}' disabled. It reads Stopping while the plugin unloads, then Stopped." 
      : $"Failed to update connector '{id}'.";
  }

  private async Task<string> UpdateConnectorSettings(
    [Description("Connector instance ID")] string id,
    [Description("Complete settings JSON. Retrieve the schema with GetConnectorSettingsSchema and current values with GetConnectorSettings before calling this. Secrets read back blank: leave a secret blank to keep the stored one, give a value to set it, or JSON null to clear it. A connection's Auth.Mode is exactly Off, Host or Custom; leave it out to keep the stored one.")] string settingsJson)
  {
    var resolved = _config.FindById(id);
    if (resolved == null)
      return $"Connector '{id}' not found.";

    try
    {
      // Parsed only to reject malformed JSON before any other check runs; the parsed document
      // itself is discarded.
      JsonDocument.Parse(settingsJson);
    }
    catch (Exception ex)
    {
      // The parser's message is returned so the model can see what is wrong and resend corrected
      // JSON.
      return $"Invalid JSON: {ex.Message}. Correct the JSON and try again.";
    }

    // Rejects an unrecognised Auth.Mode at the plugin type's auth-mode paths. The connector is
    // looked up again for its type, and a null result means the settings passed this check.
    var authRefusal = Selravo.Core.API.HostSettings.ConnectionAuthModeFields.RefuseSettingsForRequest(
      settingsJson, _plugins.AuthModePathsFor(_config.FindById(id)?.Type));
    if (authRefusal != null)
      return $"Invalid settings: {authRefusal.Message} ({authRefusal.Field}) Set it to Off, Host or Custom and try again.";

    // Moving a connection to another Pulse orphans the client secret stored for the old one; a
    // secret cannot be passed through this tool, so such a move is refused.
    var handoff = await _config.MovedIdentityProviderAsync(
      id, settingsJson, _plugins.AuthModePathsFor(_config.FindById(id)?.Type));
    // Field names the client secret the operator must supply for the moved connection.
    if (handoff != null)
      return $"Not saved: {handoff.Message} Ask the operator for the client secret ({handoff.Field}).";

    // The plugin type's secret keys and auth-mode paths go with the save. The parameter
    // description ties these to the blank-keeps, null-clears handling of secrets and to keeping an
    // omitted Auth.Mode.
    var success = await _config.SaveInstanceSettingsAsync(id, settingsJson, default, _plugins.SecretKeysFor(_config.FindById(id)?.Type), _plugins.AuthModePathsFor(_config.FindById(id)?.Type));
    return success ? $"Settings saved for '{id}'. The plugin will reload with the new configuration." : $"Failed to save settings for '{id}'.";
  }

  private async Task<string> SetConnectorAtlases(
    [Description("Connector instance ID")] string id,
    [Description("Comma-separated list of Atlas IDs to advertise to. Pass empty string to advertise to all configured Atlases.")] string atlasIds)
  {
    var resolved = _config.FindById(id);
    if (resolved == null)
      return $"Connector '{id}' not found.";

    // Empty or whitespace input gives an empty list, meaning all Atlases. Otherwise entries are
    // trimmed and blanks dropped, so "a, ,b" becomes [a, b].
    var ids = string.IsNullOrWhiteSpace(atlasIds)
      ? new List<string>()
      : atlasIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    // Every ID is checked against the configured Atlases, so a single unknown ID rejects the whole
    // list and nothing is saved. An empty list skips this check.
    var available = _config.Atlases.Select(a => a.Id).ToHashSet();
    var unknown = ids.Where(aid => !available.Contains(aid)).ToList();
    
    if (unknown.Count > 0)
      return $"Unknown Atlas ID(s): {string.Join(", ", unknown)}. Use ListAtlases to see valid IDs.";

    var success = await _config.SetConnectorAtlasesAsync(id, ids);
    // An empty list is reported back as advertising to all Atlases, not to none.
    return success
      ? ids.Count == 0
        ? $"Connector '{id}' will now advertise to all configured Atlases."
        : $"Connector '{id}' will advertise to: {string.Join(", ", ids)}."
      : $"Failed to update Atlas targets for '{id}'.";
  }

  private async Task<string> TestConnector(
    [Description("Connector instance ID")] string id)
  {
    var connector = _config.FindById(id);
    if (connector == null)
      return $"Connector '{id}' not found.";
    // A connector without a type has no plugin to probe, so the test stops before reaching
    // ConnectorProbeSupport.
    if (string.IsNullOrWhiteSpace(connector.Type))
      return $"Connector '{id}' has no plugin type set; there is nothing to test. Remove it and add it again with the plugin it should run.";

    ConnectorProbeSupport.TestOutcome outcome;
    try
    {
      // CancellationToken.None is passed, so the probe cannot be cancelled from this call.
      outcome = await ConnectorProbeSupport.TestAsync(
        connector.Type,
        id,
        null,
        _config,
        _manager,
        _loggerFactory,
        CancellationToken.None);
    }
    catch (Exception ex)
    {
      // An exception from the probe is turned into text, so the model sees the failure instead of
      // the tool call faulting.
      return $"Test threw an exception: {ex.Message}";
    }

    var result = outcome.Result;
    // No result means the probe did not run. A 404 with no error is reported as not found, and any
    // other outcome as untestable together with its error.
    if (result == null)
    {
      return outcome.Status == StatusCodes.Status404NotFound && outcome.Error == null
        ? $"Connector '{id}' not found."
        : $"Connector '{id}' cannot be tested: {outcome.Error}";
    }

    // Each error becomes an indented line, with the field in parentheses when one is set, for
    // example "  - Reachable (Host): timed out". A null or empty list adds nothing.
    var errorsBlock = result.Errors is { Count: > 0 }
      ? "\n" + string.Join("\n", result.Errors.Select(e => e.Field is null
          ? $"  - {e.Criterion}: {e.Detail}"
          : $"  - {e.Criterion} ({e.Field}): {e.Detail}"))
      : "";
    // Each diagnostic is written as an indented "key: value" line under the errors.
    var diagBlock = result.Diagnostics is { Count: > 0 }
      ? "\n" + string.Join("\n", result.Diagnostics.Select(kv => $"  {kv.Key}: {kv.Value}"))
      : "";
    // Elapsed is cast to whole milliseconds, so 12.9 ms is reported as 12 ms.
    return $"Test {(result.Success ? "passed" : "failed")} in {(long)result.Elapsed.TotalMilliseconds} ms: " +
           $"{result.Summary}{errorsBlock}{diagBlock}";
  }

  private async Task<string> AddAtlas(
    [Description("Display name for the Atlas connection")] string name)
  {
    // Any validation error text is returned unchanged as the tool's answer, and no Atlas is
    // created.
    var error = _config.ValidateAtlasName(name, null);
    if (error != null) return error;
    // Only the name is set here, so the address must be supplied afterwards through UpdateAtlas.
    var atlas = await _config.AddAtlasAsync(name);
    return $"Atlas '{atlas.Name}' created with ID '{atlas.Id}'. Use UpdateAtlas to set its address.";
  }

  private async Task<string> UpdateAtlas(
    [Description("Atlas ID (from ListAtlases)")] string id,
    [Description("New display name. Omit to keep the current name.")] string? name = null,
    [Description("New alias - the readable token accepted in place of the id in a connector's atlas link. Omit to keep current.")] string? alias = null,
    [Description("Hostname or IP address of the Atlas. Omit to keep current.")] string? host = null,
    [Description("Port Atlas listens on (4551 plaintext, 4552 TLS). Omit to keep current.")] int? port = null,
    [Description("Reach Atlas over HTTPS. Omit to keep current.")] bool? useTls = null,
    [Description("Delay in seconds between reconnect attempts. Omit to keep current.")] int? reconnectDelaySeconds = null,
    [Description("How this host authenticates to Atlas: exactly Off (no token), Host (signs in as this host) or Custom (the client below). Omit to keep current.")] string? authMode = null,
    [Description("OAuth client id for Custom. Omit to keep current; an empty string clears it.")] string? clientId = null,
    [Description("Identity provider (Pulse) hostname or IP address for Custom. Omit to keep current; an empty string clears it.")] string? identityProviderHost = null,
    [Description("Identity provider port. Omit to keep current.")] int? identityProviderPort = null,
    [Description("Reach the identity provider over HTTPS. Omit to keep current.")] bool? identityProviderUseTls = null)
  {
    var current = _config.FindAtlas(id);
    if (current == null)
      return $"Atlas '{id}' not found. Use ListAtlases to see valid IDs.";

    // An unrecognised mode must not silently become Off. Checked before any other field can
    // refuse, so the operator is told exactly what to set.
    if (authMode != null)
    {
      // The mode is wrapped in a one-field JSON object so the shared settings validator can check
      // it at the path authMode.
      var modeRefusal = Selravo.Core.API.HostSettings.ConnectionAuthModeFields.RefuseForRequest(
        new System.Text.Json.Nodes.JsonObject { ["authMode"] = authMode },
        new[] { new[] { "authMode" } });
      if (modeRefusal != null)
        return $"Not saved: {modeRefusal.Message} ({modeRefusal.Field}) Set it to Off, Host or Custom.";
    }

    // Only a supplied port is range-checked: null matches neither bound, so it passes, and 0 or
    // 70000 are refused.
    if (identityProviderPort is < 1 or > 65535)
      return "Not saved: Identity provider port must be between 1 and 65535.";

    AtlasAuthEdit? auth = null;
    // The auth edit is built only when at least one auth field is given. Otherwise auth stays null
    // and is passed to UpdateAtlasAsync as null.
    if (authMode != null || clientId != null || identityProviderHost != null ||
        identityProviderPort != null || identityProviderUseTls != null)
    {
      // Case is ignored, so "host" and "Host" give the same mode. The refusal above has already
      // returned for any mode it rejects, and a null parsedMode leaves the mode unspecified.
      Selravo.Core.Auth.ConnectionAuthMode? parsedMode = authMode != null
        ? Enum.Parse<Selravo.Core.Auth.ConnectionAuthMode>(authMode, ignoreCase: true)
        : null;
      // Omitted fields fall back to the stored auth values. An empty clientId or host string is
      // not null, so it is kept and clears the value, as the parameter descriptions state. The
      // secret is always Keep.
      auth = new AtlasAuthEdit(
        parsedMode,
        clientId ?? current.Auth?.ClientId,
        Selravo.Core.API.HostSettings.SecretUpdate.Keep,
        identityProviderHost ?? current.Auth?.IdP?.Host,
        identityProviderPort ?? current.Auth?.IdP?.Port,
        identityProviderUseTls ?? current.Auth?.IdP?.UseTls);
      
      // The secret cannot be passed through this tool, so a change that would leave the stored
      // secret with a different identity provider is refused instead of saved.
      var moved = _config.AtlasAuthRefusal(id, auth);
      if (moved != null)
        return $"Not saved: {moved} The secret cannot be passed through this tool; ask the operator to change the identity provider and enter the client secret in the Atlases screen.";
    }
    
    // Name and alias are validated against this Atlas's ID, and each check runs only when that
    // field was supplied.
    if (name != null)
    {
      var nameError = _config.ValidateAtlasName(name, id);
      
      if (nameError != null) return nameError;
    }
    
    if (alias != null)
    {
      var aliasError = _config.ValidateAtlasAlias(alias, id);
      
      if (aliasError != null) return aliasError;
    }

    // Every omitted argument falls back to its current value, and Description is always carried
    // over because this tool has no parameter for it.
    var saved = await _config.UpdateAtlasAsync(
      id, name ?? current.Name, alias ?? current.Alias, current.Description,
      host ?? current.Host, port ?? current.Port, useTls ?? current.UseTls,
      reconnectDelaySeconds ?? current.ReconnectDelaySeconds, auth);
    
    return saved
      ? $"Atlas '{id}' updated."
      : $"Failed to update Atlas '{id}'.";
  }

  private async Task<string> RemoveAtlas(
    [Description("Atlas ID to remove")] string id)
  {
    var current = _config.FindAtlas(id);
    if (current == null)
      return $"Atlas '{id}' not found.";

    // The removal's boolean result chooses between the success and failure messages.
    var success = await _config.RemoveAtlasAsync(id);
    return success
      ? $"Atlas '{id}' removed."
      : $"Failed to remove Atlas '{id}'.";
  }
}
