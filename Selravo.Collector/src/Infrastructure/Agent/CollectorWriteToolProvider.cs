/*
 * Exposes collector and historian write operations as AI function tools for the administrator
 * role. Each tool first checks its input against ConfigService, and refusals and failed saves come
 * back as plain sentences for the model to read. AddCollector throws if no instance is created.
 * Start and stop only flip the active flag in config, while removal checks the supervisor's live
 * instances. Historian updates keep every omitted field and always carry the stored client secret
 * over unchanged.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;

namespace Selravo.Collector.Infrastructure.Agent
{
    public sealed class CollectorWriteToolProvider : IToolProvider
    {
        private const string AdminRole = "pulse:administrator";

        private readonly ConfigService _config;
        private readonly CollectorSupervisor _manager;
        private readonly PluginService _plugins;
        private readonly ILoggerFactory _loggerFactory;

        public string Name => "CollectorWriteToolProvider";
        public string RequiredRole => AdminRole;

        public CollectorWriteToolProvider(ConfigService config, CollectorSupervisor manager, PluginService plugins, ILoggerFactory loggerFactory)
        {
            _config = config;
            _manager = manager;
            _plugins = plugins;
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// Builds a fresh array on each call. The second string to each Create call is the tool
        /// name the model invokes, and the third is the description it reads to choose the tool;
        /// the Description attributes on parameters describe each argument.
        /// </summary>
        public IEnumerable<AITool> GetTools()
        {
            return new AITool[]
            {
                AIFunctionFactory.Create(
                    StartCollector,
                    "StartCollector",
                    "Start a collector instance by setting it active. The collector manager will initialise and connect the plugin."),
                AIFunctionFactory.Create(
                    StopCollector,
                    "StopCollector",
                    "Stop a running collector instance by setting it inactive. The plugin connection will be gracefully closed."),
                AIFunctionFactory.Create(
                    AddCollector,
                    "AddCollector",
                    "Add a new collector instance of a given plugin type. The type is required and can never be changed afterwards: to use a different plugin, remove the collector and add a new one. Returns the generated instance ID."),
                AIFunctionFactory.Create(
                    RemoveCollector,
                    "RemoveCollector",
                    "Permanently remove a collector instance and its configuration. The instance must be stopped first."),
                AIFunctionFactory.Create(
                    RenameCollector,
                    "RenameCollector",
                    "Rename a collector instance to a new ID. The ID is used as the display name."),
                AIFunctionFactory.Create(
                    UpdateCollectorSettings,
                    "UpdateCollectorSettings",
                    "Replace the settings JSON for a collector instance. Use GetCollectorSettingsSchema to understand the required structure before calling this."),
                AIFunctionFactory.Create(
                    TestCollector,
                    "TestCollector",
                    "Probe a collector instance's upstream connection using its saved settings, without going live. Requires the plugin to implement ITestablePlugin<ICollectorPluginContext>."),
                AIFunctionFactory.Create(
                    SetCollectorHistorians,
                    "SetCollectorHistorians",
                    "Set which historians a collector instance forwards to and the dataset it writes on each. Pass \"historianId=dataset\" pairs separated by commas, e.g. \"hst_4f2a91=default, hst_9b17c4=archive\". Use ListHistorians to find valid IDs."),
                AIFunctionFactory.Create(
                    AddHistorian,
                    "AddHistorian",
                    "Add a new historian connection with a display name. Configure host/port separately with UpdateHistorian."),
                AIFunctionFactory.Create(
                    UpdateHistorian,
                    "UpdateHistorian",
                    "Update an existing historian connection: name, host, port, TLS and how it signs in. Authentication mode is exactly one of Off (no sign-in), Host (this host's own identity) or Custom (the client id and identity provider given here). The client secret cannot be set by this tool: the stored one is always kept, and it is set on the Historians screen in the Collector UI. Every field left out keeps its stored value."),
                AIFunctionFactory.Create(
                    RemoveHistorian,
                    "RemoveHistorian",
                    "Remove a historian connection. Any collectors linked to this historian will lose the connection."),
            };
        }

        /// <summary>
        /// Only sets the active flag in config and returns once the save reports back, before the
        /// collector is running. A false result from the save is reported as a config failure.
        /// </summary>
        private async Task<string> StartCollector(
            [Description("The collector instance ID to start")] string id)
        {
            var instance = _config.FindById(id);
            if (instance is null)
                return $"Collector '{id}' not found.";

            var ok = await _config.SetCollectorActiveAsync(id, true);
            return ok
                ? $"Collector '{id}' set to active. The collector manager will start it momentarily."
                : $"Failed to update config for '{id}'.";
        }

        /// <summary>
        /// Mirror of StartCollector with the flag set to false; the stop itself happens later,
        /// outside this call.
        /// </summary>
        private async Task<string> StopCollector(
            [Description("The collector instance ID to stop")] string id)
        {
            var instance = _config.FindById(id);
            if (instance is null)
                return $"Collector '{id}' not found.";

            var ok = await _config.SetCollectorActiveAsync(id, false);
            return ok
                ? $"Collector '{id}' set to inactive. It will stop gracefully."
                : $"Failed to update config for '{id}'.";
        }

        /// <summary>
        /// Rejects an empty or whitespace type up front, because the type is fixed once the
        /// instance exists.
        /// </summary>
        private async Task<string> AddCollector(
            [Description("Plugin type name, required, e.g. OpcUa, Mqtt, SparkplugB, Simulator, Telegraf. Use ListPlugins for the loaded types. It cannot be changed after the collector is created.")] string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return "A plugin type is required. It is set when the instance is added and cannot be changed later.";

            var instance = await _config.AddCollectorAsync(type)
                ?? throw new InvalidOperationException("Could not add a collector.");

            // Seeds the new instance's settings before replying, and the reply tells the model it
            // starts from the plugin's example settings.
            await NewCollectorSettings.SeedAsync(_config, _plugins, instance);

            return $"Collector '{instance.Id}' created with type '{instance.Type}', starting from the plugin's example settings. Use UpdateCollectorSettings to configure it, then StartCollector to start it.";
        }

        private async Task<string> RemoveCollector(
            [Description("The collector instance ID to remove")] string id)
        {
            if (_config.FindById(id) is null)
                return $"Collector '{id}' not found.";

            // Activity is read from the supervisor's live instances, not from config. A collector
            // missing there counts as stopped, and one the supervisor reports active is refused,
            // with its current status described in the reply.
            var instance = _manager.Instances.FirstOrDefault(i => i.Id == id);
            if (instance?.IsActive == true)
                return $"Collector '{id}' is {CollectorStatusText.Describe(CollectorStatusText.For(_manager, _config.FindById(id)))}. Stop it first with StopCollector before removing.";

            await _config.RemoveCollectorAsync(id);
            return $"Collector '{id}' removed.";
        }

        private async Task<string> RenameCollector(
            [Description("Current collector instance ID")] string id,
            [Description("New collector instance ID (used as display name)")] string newId)
        {
            if (_config.FindById(id) is null)
                return $"Collector '{id}' not found.";

            // Refuses a new id that is already in use. Renaming to the same id also lands here,
            // because the current id is found.
            if (_config.FindById(newId) is not null)
                return $"A collector named '{newId}' already exists. Choose a different name.";

            var ok = await _config.RenameCollectorAsync(id, newId);
            return ok
                ? $"Collector renamed from '{id}' to '{newId}'."
                : $"Failed to rename collector '{id}'.";
        }

        private async Task<string> UpdateCollectorSettings(
            [Description("Collector instance ID")] string id,
            [Description("Complete settings JSON for the collector plugin. Retrieve the current settings with GetCollectorSettings and the schema with GetCollectorSettingsSchema before calling this. Secrets read back blank: leave a secret blank to keep the stored one.")] string settingsJson)
        {
            if (_config.FindById(id) is null)
                return $"Collector '{id}' not found.";

            try
            {
                // Parsed only to check syntax: the parsed document is discarded, and the original
                // string is what gets saved. Any parse exception becomes a message asking for
                // corrected JSON.
                JsonDocument.Parse(settingsJson);
            }
            catch (Exception ex)
            {
                return $"Invalid JSON: {ex.Message}. Correct the JSON and try again.";
            }

            // Passes the secret key names for the instance's plugin type along with the save; the
            // parameter text tells the model that a blank secret keeps the stored one.
            var ok = await _config.SaveInstanceSettingsAsync(id, settingsJson,
                secretKeys: _plugins.SecretKeysFor(_config.FindById(id)?.Type));
            return ok
                ? $"Settings saved for '{id}'. Restart the collector for changes to take effect."
                : $"Failed to save settings for '{id}'.";
        }

        private async Task<string> TestCollector(
            [Description("Collector instance ID")] string id)
        {
            var instance = _config.FindById(id);
            if (instance is null)
                return $"Collector '{id}' not found.";
            // A null type leaves no plugin to probe, and because a type cannot be added later, the
            // reply points to removing and re-adding the collector.
            if (instance.Type is null)
                return $"Collector '{id}' has no plugin type set; there is nothing to test. A type cannot be set after create: remove this collector and add a new one.";

            CollectorTestProbe.Outcome outcome;
            try
            {
                // Probes with the saved settings, since no override is passed, and with no
                // cancellation token. An exception from the plugin is turned into a reply instead
                // of reaching the caller.
                outcome = await CollectorTestProbe.ProbeAsync(
                    instance.Type, null, id, _config, _plugins, _loggerFactory, default);
            }
            catch (Exception ex)
            {
                return $"The '{instance.Type}' plugin's test threw instead of reporting a result: {ex.Message}";
            }

            var result = outcome.Result;
            // No result means the probe could not run; its error text is returned, falling back to
            // a not-found message.
            if (result is null)
                return outcome.Error ?? $"Collector '{id}' not found.";

            // Each error becomes an indented line, with the field in parentheses when there is
            // one. For example, criterion Reachable, field Host and detail timeout give "  -
            // Reachable (Host): timeout". A null or empty list adds nothing.
            var errors = result.Errors is { Count: > 0 }
                ? "\n" + string.Join("\n", result.Errors.Select(e => e.Field is null
                    ? $"  - {e.Criterion}: {e.Detail}"
                    : $"  - {e.Criterion} ({e.Field}): {e.Detail}"))
                : "";
            var diagnostics = result.Diagnostics is { Count: > 0 }
                ? "\n" + string.Join("\n", result.Diagnostics.Select(kv => $"  {kv.Key}: {kv.Value}"))
                : "";

            // Elapsed time is truncated to whole milliseconds, so 1234.9 ms prints as 1234 ms.
            return $"Test {(result.Success ? "passed" : "failed")} in {(long)result.Elapsed.TotalMilliseconds} ms: {result.Summary}{errors}{diagnostics}";
        }

        private async Task<string> SetCollectorHistorians(
            [Description("Collector instance ID")] string id,
            [Description("Comma-separated \"historianId=dataset\" pairs, e.g. \"hst_4f2a91=default, hst_9b17c4=archive\". Use ListHistorians to find valid IDs.")] string historians)
        {
            if (_config.FindById(id) is null)
                return $"Collector '{id}' not found.";

            var links = new List<HistorianLink>();
            var malformed = new List<string>();
            // Empty and blank pieces between commas are dropped. Each remaining entry splits at
            // its first '=' only, so a dataset may itself contain '='.
            foreach (var entry in historians.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var pair = entry.Split('=', 2, StringSplitOptions.TrimEntries);
                // Bad entries are collected instead of returned one at a time, so the reply lists
                // them all. For example, "hst_a=default, bad, =x" gives one link and the malformed
                // entries "bad" and "=x".
                if (pair.Length != 2 || pair[0].Length == 0 || pair[1].Length == 0)
                {
                    malformed.Add(entry);
                    continue;
                }
                links.Add(new HistorianLink(pair[0], pair[1]));
            }

            // Nothing is saved if any entry is malformed, and unknown ids are checked only after
            // the syntax passes. An empty or all-comma string yields no links, passes both checks
            // and saves an empty list.
            if (malformed.Count > 0)
                return $"Malformed entr(ies): {string.Join(", ", malformed)}. Each must be \"historianId=dataset\".";

            // Ids are matched exactly and case-sensitively by the default string comparer.
            var available = _config.Historians.Select(h => h.Id).ToHashSet();
            var unknown = links.Select(l => l.Id).Where(hid => !available.Contains(hid)).ToList();
            if (unknown.Count > 0)
                return $"Unknown historian ID(s): {string.Join(", ", unknown)}. Use ListHistorians to see valid IDs.";

            var ok = await _config.SetCollectorHistoriansAsync(id, links);
            return ok
                ? $"Collector '{id}' linked to: {string.Join(", ", links.Select(l => $"{l.Id}={l.Dataset}"))}."
                : $"Failed to update historian links for '{id}'.";
        }

        private async Task<string> AddHistorian(
            [Description("Display name for the historian connection")] string name)
        {
            // The name is validated before creation; on a refusal the validator's text is returned
            // and nothing is added.
            var nameError = _config.ValidateHistorianName(name);
            if (nameError is not null) return "Not saved: " + nameError;

            var h = await _config.AddHistorianAsync(name);
            return $"Historian '{name}' created with ID '{h.Id}'. Use UpdateHistorian to configure host/port/TLS.";
        }

        // Mode paths from the request type, not typed here, to avoid drifting
        // from what the endpoint checks for sign-in.
        private static readonly IReadOnlyList<string[]> HistorianAuthModePaths =
            Core.API.HostSettings.ConnectionAuthModeFields.PathsOf(typeof(Collector.App.UpdateHistorianRequest));

        /// <summary>
        /// Every optional argument left null keeps its stored value. The name, mode and identity
        /// provider port are checked first, then auth is rebuilt only if an auth field was given,
        /// and finally every field is written in one update call.
        /// </summary>
        private async Task<string> UpdateHistorian(
            [Description("Historian ID (from ListHistorians)")] string id,
            [Description("New display name. Omit to keep the current name.")] string? name = null,
            [Description("Hostname or IP address of the historian server. Omit to keep current.")] string? host = null,
            [Description("Port number. Omit to keep current.")] uint? port = null,
            [Description("Whether to use TLS encryption. Omit to keep current.")] bool? useTls = null,
            [Description("Authentication mode: exactly Off, Host or Custom. Omit to keep the stored mode.")] string? authMode = null,
            [Description("Custom mode: the hostname of the Pulse identity provider that issues the client's token. Omit to keep current.")] string? identityProviderHost = null,
            [Description("Custom mode: the identity provider's port. Omit to keep current.")] uint? identityProviderPort = null,
            [Description("Custom mode: whether to reach the identity provider over TLS. Omit to keep current.")] bool? identityProviderUseTls = null,
            [Description("Custom mode: the client id to sign in with. Omit to keep current. The client secret is set in the Collector UI.")] string? clientId = null)
        {
            var h = _config.Historians.FirstOrDefault(x => x.Id == id);
            if (h is null) return $"Historian '{id}' not found. Use ListHistorians to see valid IDs.";

            if (name is not null)
            {
                // Unlike AddHistorian, this passes the historian's own id to the validator along
                // with the name.
                var nameError = _config.ValidateHistorianName(name, id);
                if (nameError is not null) return "Not saved: " + nameError;
            }

            // The mode must be one of the three plain names, checked the same
            // way as the request endpoint checks it.
            if (authMode is not null)
            {
                // The bare mode string is wrapped as {"Auth":{"Mode":...}} to match the shape the
                // shared check reads through the stored paths.
                var modeError = Core.API.HostSettings.ConnectionAuthModeFields.RefuseForRequest(
                    new System.Text.Json.Nodes.JsonObject { ["Auth"] = new System.Text.Json.Nodes.JsonObject { ["Mode"] = authMode } },
                    HistorianAuthModePaths);
                if (modeError is not null) return $"Not saved: {modeError.Message} ({modeError.Field}). Use exactly Off, Host or Custom.";
            }

            // Runs whether or not any other auth field is given, using the port check from the
            // identity provider request type.
            var portError = Collector.App.IdPConfigRequest.PortError(identityProviderPort);
            if (portError is not null) return "Not saved: " + portError;

            // Only touch auth when one of its fields is given; otherwise the
            // stored auth is left as it is.
            Historian.Client.AuthConfig? auth = null;
            if (authMode is not null || identityProviderHost is not null || identityProviderPort is not null || identityProviderUseTls is not null || clientId is not null)
            {
                var stored = h.Auth;
                // Each auth field falls back to its stored value, so giving only clientId keeps
                // the stored mode, identity provider host, port and TLS. The secret is always
                // copied from storage.
                auth = new Historian.Client.AuthConfig
                {
                    Mode = authMode is null ? stored.Mode : Enum.Parse<Core.Auth.ConnectionAuthMode>(authMode, ignoreCase: true),
                    IdP = new Historian.Client.IdPConfig
                    {
                        Host = identityProviderHost ?? stored.IdP?.Host,
                        Port = identityProviderPort ?? stored.IdP?.Port,
                        UseTls = identityProviderUseTls ?? stored.IdP?.UseTls,
                    },
                    ClientId = clientId ?? stored.ClientId,
                    ClientSecret = stored.ClientSecret,
                };

                // Checked with SecretUpdate.Keep because this tool never changes the secret. A
                // refusal stops the save, and the reply points the operator to the Historians
                // screen to enter the secret there.
                var refusal = _config.HistorianAuthRefusal(id, Core.API.HostSettings.SecretUpdate.Keep, auth);
                if (refusal is not null)
                    return $"Not saved: {refusal} This tool cannot set a secret, so ask the operator to change the identity provider and enter the client secret together on the Historians screen (auth.clientSecret).";
            }

            // The description is not a tool argument, so the stored one is passed back unchanged.
            // Auth stays null unless an auth field was given.
            var ok = await _config.UpdateHistorianAsync(id,
                name ?? h.Name,
                h.Description,
                host ?? h.Host,
                port ?? h.Port,
                useTls ?? h.UseTls,
                auth);
            return ok ? $"Historian '{id}' updated." : $"Failed to update historian '{id}'.";
        }

        private async Task<string> RemoveHistorian(
            [Description("Historian ID to remove")] string id)
        {
            // Checking existence first gives a missing id a not-found reply rather than only a
            // failed-removal message.
            if (!_config.Historians.Any(h => h.Id == id))
                return $"Historian '{id}' not found.";

            var ok = await _config.RemoveHistorianAsync(id);
            return ok
                ? $"Historian '{id}' removed."
                : $"Failed to remove historian '{id}'.";
        }
    }
}
