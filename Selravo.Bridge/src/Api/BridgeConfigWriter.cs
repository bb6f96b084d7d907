using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Migration;
using Selravo.Core.API;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;
using Microsoft.Extensions.Logging;

namespace Selravo.Bridge.Api;

/// <summary>
/// Reads and writes one Bridge instance's portion of <c>bridge.config</c> for the
/// management API.
///
/// <para>Writing the file does not itself reconcile the running plugins. The instance's
/// reconciliation rides on the next <c>bridge.config</c> change, which the process
/// configuration watcher picks up. With no host bound the write is still complete and
/// durable.</para>
///
/// <para>The on-disk shape is a top-level <c>bridges</c> object keyed by instance Id, each
/// record carrying the host metadata (<c>name</c>/<c>description</c>/<c>type</c>/<c>enabled</c>)
/// beside a <c>config</c> object whose keys are the delivering plugin's settings.</para>
///
/// <para>The settings payload the portal exchanges with <see cref="GetInstanceSettingsAsJsonAsync"/> /
/// <see cref="SaveInstanceSettingsAsync"/> is the <b>projected shape</b>: the plugin's settings
/// object flat at the top level, host scaffolding keys removed — i.e. the record's
/// <c>config</c> node merged with any other non-scaffolding keys of the record. Writes always
/// target the <c>config</c> node.</para>
/// </summary>
public sealed class BridgeConfigWriter
{
    /// <summary>
    /// Case-sensitive names keep bridges and the legacy Bridges key, and Settings and settings,
    /// distinct when the file or a payload is parsed.
    /// </summary>
    private static readonly JsonNodeOptions NodeOptions = new()
    {
        // Property names stay case-sensitive.
        PropertyNameCaseInsensitive = false
    };

    /// <summary>
    /// The property the legacy array shape used; any load-time document still carrying it didn't
    /// reshape, and a write then must not build a <c>bridges</c> object beside it.
    /// </summary>
    private const string LegacyRecordsProperty = "Bridges";

    /// <summary>The host metadata keys of a record; never part of the projected settings shape.</summary>
    private static readonly string[] Scaffolding = ["name", "description", "type", "enabled"];

    /// <summary>
    /// Scaffolding is matched without regard to case, so keys such as Name or ENABLED in a payload
    /// are stripped too.
    /// </summary>
    private static bool IsScaffolding(string key) =>
        Array.Exists(Scaffolding, s => string.Equals(s, key, StringComparison.OrdinalIgnoreCase));

    private readonly string _configPath;
    private readonly ILogger<BridgeConfigWriter> _log;
    private readonly Func<string, SemVer> _currentSchemaVersionForType;

    // One lock per writer around bridge.config reads and read-modify-writes, so a
    // concurrent save cannot be seen half-written.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    // Maps a plugin type to its current schema version, used to restamp the config objects
    // a write touches. Without a mapping every type resolves to the absent-plugin baseline.
    /// <summary>
    /// Creates the writer over an explicit <paramref name="configPath"/>. The resolver is a
    /// delegate so tests can supply the mapping directly.
    /// </summary>
    public BridgeConfigWriter(
        string configPath,
        ILogger<BridgeConfigWriter> log,
        Func<string, SemVer>? currentSchemaVersionForType = null)
    {
        _configPath = configPath;
        _log = log;
        // Without a resolver every type is stamped with the absent-plugin baseline version.
        _currentSchemaVersionForType = currentSchemaVersionForType
            ?? (_ => BridgeConfigSchemas.AbsentPluginBaseline);
    }

    /// <summary>The resolved <c>bridge.config</c> path.</summary>
    public string? ResolvePath() => _configPath;

    /// <summary>
    /// The JSON object a newly created instance's config starts as: an empty
    /// <c>ConnectionString</c>, a 30-second <c>CommandTimeout</c> and an empty
    /// <c>Subscriptions</c> object, so the generated file has the full shape to edit.
    /// </summary>
    public static JsonObject NewInstanceConfig() => new()
    {
        ["ConnectionString"] = "",
        ["CommandTimeout"] = "00:00:30",
        ["Subscriptions"] = new JsonObject()
    };

    /// <summary>
    /// Creates a new disabled instance record under a newly minted Bridge instance Id, added to
    /// the file's <c>bridges</c> object.
    ///
    /// <para><paramref name="settingsJson"/> is optional. Without it the new record's config starts as
    /// <see cref="NewInstanceConfig"/>. With it, the supplied settings object (minus any
    /// scaffolding keys) becomes the record's <c>config</c> node, so a brand-new instance is born
    /// fully populated rather than existing empty and then being overwritten by a follow-on save.
    /// Host scaffolding lives beside it on the record, never inside it.</para>
    /// </summary>
    public async Task<WriteResult> AddInstanceAsync(
        string name, string type, string? description, string? settingsJson, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return WriteResult.Invalid("Name is required.");
        }

        if (string.IsNullOrWhiteSpace(type))
        {
            return WriteResult.Invalid("Type is required.");
        }

        // Parse the optional settings payload up front, before taking the write lock or touching
        // the file: an invalid payload has no business reading bridge.config at all. Same
        // acceptance as SaveInstanceSettingsAsync — unwrap a `Settings` or `settings` envelope,
        // else take the bare object.
        JsonObject? settingsNode = null;
        if (settingsJson is not null)
        {
            JsonNode? node;
            try
            {
                node = JsonNode.Parse(settingsJson, NodeOptions, ConfigurationJson.ReadOptions);
            }
            catch (JsonException ex)
            {
                return WriteResult.Invalid("Settings payload is not valid JSON: " + ex.Message);
            }

            // A payload whose Settings or settings value is not an object still fails below,
            // because the null-coalescing only falls through to the bare node when the key is
            // absent or JSON null.
            var wrapped = (node as JsonObject)?["Settings"] ?? (node as JsonObject)?["settings"] ?? node;
            if (wrapped is not JsonObject obj)
            {
                return WriteResult.Invalid("Settings payload must be a JSON object.");
            }

            settingsNode = obj;
        }

        string? mintedId = null;
        // Key is minted by the writer and returned in WriteResult.Id so the caller can act on
        // it without a re-read.
        var result = await MutateAsync(root =>
        {
            // A document that still carries the pre-split array has not been reshaped by
            // migrate-on-load — mutating around it would leave this record in a collection
            // nothing reads, so this is reported as a fault.
            var bridges = GetOrCreateBridges(root);
            if (bridges is null)
            {
                return WriteResult.Invalid(
                    "bridge.config does not hold 'bridges' as a dictionary - it still carries "
                    + "the pre-migration 'Bridges' collection, so migrate-on-load has not "
                    + "reshaped it. Refusing to write, which would leave every configured "
                    + "instance in a collection nothing reads.");
            }

            // Ids already present are collected with ordinal comparison, so an Id that differs
            // from an existing key only by letter case counts as distinct.
            var id = BridgeInstanceId.MintUnique(bridges.Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal));
            var rec = new JsonObject
            {
                ["name"] = name,
                ["type"] = type,
                ["enabled"] = false
            };
            if (!string.IsNullOrWhiteSpace(description))
            {
                // The description is trimmed before it is stored, but the name is stored exactly
                // as given.
                rec["description"] = description.Trim();
            }

            // No settings supplied: start from the scaffolding config so the record is fully
            // shaped and editable.
            if (settingsNode is null)
            {
                rec["config"] = NewInstanceConfig();
            }
            else
            {
                // Same projected shape SaveInstanceSettingsAsync persists: drop any scaffolding
                // keys a copy-pasted GET response could carry rather than hand them to the plugin
                // as config.
                var clean = new JsonObject();
                foreach (var kv in settingsNode)
                {
                    if (!IsScaffolding(kv.Key))
                    {
                        // Each value is cloned because it still belongs to the parsed payload
                        // tree, and a node cannot have two parents.
                        clean[kv.Key] = kv.Value?.DeepClone();
                    }
                }
                rec["config"] = clean;
            }

            bridges[id] = rec;
            mintedId = id;
            return WriteResult.Ok();
        }, ct);

        // The minted Id is returned only on success; a failed mutation passes its own result
        // through unchanged, with no Id.
        return result.Success ? WriteResult.Ok(mintedId) : result;
    }

    /// <summary>Removes the instance whose Id is <paramref name="id"/>.</summary>
    public async Task<WriteResult> RemoveInstanceAsync(string id, CancellationToken ct)
    {
        // The caller picks the instance by its stable Id, so Remove does not match on the
        // mutable, non-unique display name (two instances may legitimately share one).
        return await MutateAsync(root =>
        {
            // Remove uses the bridges node as it stands and never creates it, so a file without
            // one reports NotFound and is not rewritten.
            var bridges = root["bridges"] as JsonObject;
            // Removing by Id deletes exactly one record even when two instances share a display
            // name.
            if (bridges is null || !bridges.Remove(id))
            {
                return WriteResult.NotFound($"Bridge instance '{id}' not found.");
            }

            return WriteResult.Ok();
        }, ct);
    }

    private static JsonObject? FindInstance(JsonObject root, string instanceId) =>
        root["bridges"] is JsonObject bridges
        && bridges.TryGetPropertyValue(instanceId, out var rec)
        && rec is JsonObject obj ? obj : null;

    /// <summary>Sets the instance whose Id is <paramref name="id"/> to a new display name.</summary>
    public async Task<WriteResult> SetNameAsync(string id, string name, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return WriteResult.Invalid("Name is required.");
        }

        return await MutateAsync(root =>
        {
            var rec = FindInstance(root, id);
            if (rec is null)
            {
                return WriteResult.NotFound($"Bridge instance '{id}' not found.");
            }

            // Unlike UpdateRecordAsync, the name is stored here without trimming.
            rec["name"] = name;
            return WriteResult.Ok();
        }, ct);
    }

    /// <summary>
    /// Patches an existing instance's editable metadata (<see cref="InstancePatch"/>), leaving
    /// every unspecified field untouched. A blank description removes it; the connection string
    /// follows the patch's secret disposition.
    /// </summary>
    public async Task<WriteResult> UpdateInstanceAsync(string id, InstancePatch patch, CancellationToken ct)
    {
        // The plugin config node is touched only when one of its keys is patched, so a
        // patch of just name/description creates no config node as a side effect.
        return await MutateAsync(root =>
        {
            var rec = FindInstance(root, id);
            if (rec is null)
            {
                return WriteResult.NotFound($"Bridge instance '{id}' not found.");
            }

            if (patch.Name is not null)
            {
                rec["name"] = patch.Name;
            }

            if (patch.Description is not null)
            {
                // A blank description clears it.
                if (string.IsNullOrWhiteSpace(patch.Description))
                {
                    rec.Remove("description");
                }
                else
                {
                    // A whitespace-only description counts as blank and is removed, while any
                    // other text is stored trimmed.
                    rec["description"] = patch.Description.Trim();
                }
            }

            // The config node is reached only when a connection-string change or a timeout is
            // patched, so a name or description patch never adds an empty config object to a
            // record that has none.
            if (patch.ConnectionString.Change != Core.API.HostSettings.SecretChange.Keep
                || patch.CommandTimeout is not null)
            {
                var cfg = PluginConfigOf(rec);

                // ApplyTo runs even when only the timeout changed; with a Keep disposition the
                // stored connection string is expected to stay as it is.
                patch.ConnectionString.ApplyTo(cfg, "ConnectionString");
                if (patch.CommandTimeout is not null)
                {
                    cfg["CommandTimeout"] = patch.CommandTimeout;
                }
            }

            return WriteResult.Ok();
        }, ct);
    }

    /// <summary>
    /// Sets the instance's <c>enabled</c> flag in its record. The running host picks the change
    /// up when the configuration reload reconciles the instances.
    /// </summary>
    public async Task<WriteResult> SetEnabledAsync(string id, bool enabled, CancellationToken ct)
    {
        return await MutateAsync(root =>
        {
            var rec = FindInstance(root, id);
            if (rec is null)
            {
                return WriteResult.NotFound($"Bridge instance '{id}' not found.");
            }

            rec["enabled"] = enabled;
            return WriteResult.Ok();
        }, ct);
    }

    /// <summary>
    /// Returns the instance's plugin settings as the projected JSON the portal binds —
    /// <see cref="ProjectSettings"/>'s shape plus an outer <c>Settings</c> envelope, so the GET
    /// and PUT payloads are symmetric — or <c>null</c> when the file or the instance is absent.
    /// Reads the file fresh, under the write lock so a concurrent save cannot be seen
    /// half-written.
    /// </summary>
    public async Task<string?> GetInstanceSettingsAsJsonAsync(
        string id,
        CancellationToken ct,
        IReadOnlySet<string>? redactSecretKeys = null)
    {
        var path = ResolvePath();
        if (!File.Exists(path))
        {
            return null;
        }

        // Reads take the same lock as writes, so a read never observes a document a concurrent
        // MutateAsync is part-way through replacing.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var raw = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            // A file whose root is not an object, for example an array or a bare value, reads as
            // absent, the same as a missing instance.
            if (JsonNode.Parse(raw, NodeOptions, ConfigurationJson.ReadOptions) is not JsonObject root)
            {
                return null;
            }

            var rec = FindInstance(root, id);
            if (rec is null)
            {
                return null;
            }

            var settings = ProjectSettings(rec);

            // When redaction keys are given, those secret values are not returned as stored.
            if (redactSecretKeys is not null)
            {
                // Redaction acts on the projected copy, never on the parsed file, and nothing is
                // written back.
                Core.API.HostSettings.SecretFields.Redact(settings, redactSecretKeys);
            }

            var envelope = new JsonObject { ["Settings"] = settings };
            // The Settings envelope matches what the save paths unwrap, so a GET body can be
            // posted back as it is.
            return envelope.ToJsonString(ConfigurationJson.WriteOptions);
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "Could not read settings for instance '{Id}'; config is not valid JSON.", id);
            return null;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Updates the metadata of an existing instance and — when <paramref name="settingsJson"/> is
    /// supplied — replaces its config node wholesale, keeping the instance's enabled
    /// state. <paramref name="settingsJson"/> is optional: a metadata-only rename/description
    /// edit passes <c>null</c> and the existing config node is left untouched. When settings are
    /// supplied, the outer <c>Settings</c> envelope the portal posts is unwrapped and scaffolding
    /// keys are stripped before the body becomes <c>config</c>.
    /// </summary>
    /// <remarks>
    /// <paramref name="secretKeys"/> names the secret settings whose stored value is carried over
    /// when the payload leaves them blank; <c>null</c> writes the payload as sent.
    /// </remarks>
    public async Task<WriteResult> UpdateRecordAsync(
        string id,
        string name,
        string? description,
        string? settingsJson,
        CancellationToken ct,
        IReadOnlySet<string>? secretKeys = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return WriteResult.Invalid("Name is required.");
        }

        // Pre-validate the optional settings payload before taking the write lock or touching
        // the file, so a bad body fails as Invalid rather than NotFound and never writes.
        JsonObject? settingsNode = null;
        if (settingsJson is not null)
        {
            JsonNode? node;
            try
            {
                node = JsonNode.Parse(settingsJson, NodeOptions, ConfigurationJson.ReadOptions);
            }
            catch (JsonException ex)
            {
                return WriteResult.Invalid("Settings payload is not valid JSON: " + ex.Message);
            }

            var wrapped = (node as JsonObject)?["Settings"] ?? (node as JsonObject)?["settings"] ?? node;
            if (wrapped is not JsonObject obj)
            {
                return WriteResult.Invalid("Settings payload must be a JSON object.");
            }

            settingsNode = obj;
        }

        return await MutateAsync(root =>
        {
            var existing = FindInstance(root, id);
            if (existing is null)
            {
                return WriteResult.NotFound($"Bridge instance '{id}' not found.");
            }

            // Metadata is always written, including absence: an empty description removes it.
            existing["name"] = name.Trim();
            if (string.IsNullOrWhiteSpace(description))
            {
                existing.Remove("description");
            }
            else
            {
                existing["description"] = description.Trim();
            }

            if (settingsNode is null)
            {
                return WriteResult.Ok();
            }

            // Re-serialize the supplied object, stripped of scaffolding keys, as the new
            // config. Scaffolding (name/type/enabled/description) is carried across from the
            // existing record rather than taken from the payload, so a stale or copy-pasted
            // config body cannot change the instance's identity or enabled state.
            if (secretKeys is not null)
            {
                // Carry over stored secrets the payload left blank.
                Core.API.HostSettings.SecretFields.CarryStored(
                    settingsNode, existing["config"] as JsonObject, secretKeys);
            }

            // Scaffolding is copied from the stored record, not taken from the payload, so a
            // copied GET body cannot change the type or enabled flag; a key the record lacks stays
            // absent instead of becoming null.
            var preservedScaffolding = new JsonObject();
            foreach (var key in Scaffolding)
            {
                // DeepClone is needed because the new record replaces the old one in the tree, and
                // a node still attached to the old record cannot be attached to another parent.
                var carried = existing[key]?.DeepClone();
                if (carried is not null)
                {
                    preservedScaffolding[key] = carried;
                }
            }

            // The rebuilt config keeps only non-scaffolding keys; any inline keys the old record
            // held beside config are dropped, because the record is replaced wholesale.
            var config = new JsonObject();
            foreach (var kv in settingsNode)
            {
                if (!IsScaffolding(kv.Key))
                {
                    config[kv.Key] = kv.Value?.DeepClone();
                }
            }

            // This runs after name and description were written to existing above, so the
            // preserved copy carries the new metadata.
            preservedScaffolding["config"] = config;
            ((JsonObject)root["bridges"]!)[id] = preservedScaffolding;
            return WriteResult.Ok();
        }, ct);
    }

    /// <summary>
    /// Reads a bridge instance's declared plugin type — the record's <c>type</c> field. Reads
    /// the file fresh; returns <c>(false, null)</c> when the file or id is missing.
    /// </summary>
    public async Task<(bool Found, string? Type)> GetInstanceTypeAsync(string id, CancellationToken ct)
    {
        var record = await GetInstanceRecordAsync(id, ct).ConfigureAwait(false);
        return (record.Found, record.Type);
    }

    /// <summary>
    /// Returns the instance record's declared type, display name and description.
    /// <c>Found</c> is <c>false</c> when the file or the id is missing.
    /// </summary>
    public async Task<(bool Found, string? Type, string? Name, string? Description)> GetInstanceRecordAsync(
        string id, CancellationToken ct)
    {
        var path = ResolvePath();
        if (!File.Exists(path))
        {
            return (false, null, null, null);
        }

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var raw = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            if (JsonNode.Parse(raw, NodeOptions, ConfigurationJson.ReadOptions) is not JsonObject root)
            {
                return (false, null, null, null);
            }

            var rec = FindInstance(root, id);
            if (rec is null)
            {
                return (false, null, null, null);
            }

            var declared = TextOf(rec["type"]);
            // A blank or whitespace type counts as undeclared and becomes null, while Found stays
            // true because the record exists.
            return (true, string.IsNullOrWhiteSpace(declared) ? null : declared,
                TextOf(rec["name"]), TextOf(rec["description"]));
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "Could not read instance '{Id}'; config is not valid JSON.", id);
            return (false, null, null, null);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Only JSON string values give text; numbers, booleans, objects and JSON null all give null.
    /// </summary>
    private static string? TextOf(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Replaces an instance's plugin config node with the supplied settings <see cref="JsonObject"/>,
    /// stripping scaffolding keys first and unwrapping the outer <c>Settings</c> envelope the portal
    /// posts. Leaves the instance's enabled state untouched. To change an
    /// instance's name/description as well, use <see cref="UpdateRecordAsync"/> instead.
    /// </summary>
    /// <remarks>
    /// <paramref name="secretKeys"/> keeps the stored secret across a blank save; <c>null</c>
    /// writes the payload as sent.
    /// </remarks>
    public async Task<WriteResult> SaveInstanceSettingsAsync(
        string id, string settingsJson, CancellationToken ct, IReadOnlySet<string>? secretKeys = null)
    {
        // DeepClone lifts the parsed nodes out of the temporary document they were parsed
        // into, so the config node reparented below belongs to no foreign tree when
        // serialised.
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(settingsJson, NodeOptions, ConfigurationJson.ReadOptions);
        }
        catch (JsonException ex)
        {
            return WriteResult.Invalid("Settings payload is not valid JSON: " + ex.Message);
        }

        var wrapped = (parsed as JsonObject)?["Settings"] ?? (parsed as JsonObject)?["settings"] ?? parsed;
        if (wrapped is not JsonObject settingsNode)
        {
            return WriteResult.Invalid("Settings payload must be a JSON object.");
        }

        return await MutateAsync(root =>
        {
            var existing = FindInstance(root, id);
            if (existing is null)
            {
                return WriteResult.NotFound($"Bridge instance '{id}' not found.");
            }

            // Secret carry-over runs before scaffolding is stripped and compares against the
            // stored config node; a record without a config node passes null as the stored side.
            if (secretKeys is not null)
            {
                Core.API.HostSettings.SecretFields.CarryStored(
                    settingsNode, existing["config"] as JsonObject, secretKeys);
            }

            // Same rebuild as in UpdateRecordAsync: name, description, type and enabled come from
            // the stored record, so this path never changes metadata.
            var preservedScaffolding = new JsonObject();
            foreach (var key in Scaffolding)
            {
                var carried = existing[key]?.DeepClone();
                if (carried is not null)
                {
                    preservedScaffolding[key] = carried;
                }
            }

            var config = new JsonObject();
            foreach (var kv in settingsNode)
            {
                if (!IsScaffolding(kv.Key))
                {
                    config[kv.Key] = kv.Value?.DeepClone();
                }
            }

            preservedScaffolding["config"] = config;
            ((JsonObject)root["bridges"]!)[id] = preservedScaffolding;
            return WriteResult.Ok();
        }, ct);
    }

    // ---------------------------------------------------------------- internals

    /// <summary>
    /// The document's <c>bridges</c> object — created in place when the file has none yet.
    /// <c>null</c> signals a document still in the pre-split array shape, which callers treat
    /// as a fault rather than reshaping here.
    /// </summary>
    private static JsonObject? GetOrCreateBridges(JsonObject root)
    {
        var node = root["bridges"];
        if (node is JsonObject existing)
        {
            return existing;
        }

        // A bridges array, or any value under the capitalised Bridges key, marks a document that
        // migrate-on-load did not reshape; returning null makes the add refuse rather than create
        // a second collection beside it.
        if (node is JsonArray || root[LegacyRecordsProperty] is not null)
        {
            return null;
        }

        // Only when neither shape is present is an empty bridges object created, so a file without
        // instances can take its first add.
        var bridges = new JsonObject();
        root["bridges"] = bridges;
        return bridges;
    }

    /// <summary>
    /// The record's plugin-config node, created in place when absent. Every management write of
    /// plugin settings goes through here, so the on-disk shape written is uniform: settings
    /// live in a nested <c>config</c> object, never alongside host scaffolding.
    /// </summary>
    private static JsonObject PluginConfigOf(JsonObject record)
    {
        if (record["config"] is JsonObject existing)
        {
            return existing;
        }

        var cfg = new JsonObject();
        record["config"] = cfg;
        return cfg;
    }

    /// <summary>
    /// Projects a persisted instance record into the portal's settings shape: the plugin's
    /// settings object at the top level with host scaffolding removed. Settings from the
    /// record's <c>config</c> node are merged with any other non-scaffolding keys the record
    /// holds inline. Every read path for plugin settings goes through here.
    /// </summary>
    private static JsonObject ProjectSettings(JsonObject record)
    {
        // Entries from config are copied first and inline keys afterwards, so an inline key with
        // the same name as a config key wins in the projected result.
        var settings = new JsonObject();
        if (record["config"] is JsonObject cfg)
        {
            foreach (var kv in cfg)
            {
                settings[kv.Key] = kv.Value?.DeepClone();
            }
        }

        foreach (var kv in record)
        {
            // The config key itself is skipped here, otherwise the whole nested object would
            // appear again as one setting inside the projection.
            if (!IsScaffolding(kv.Key) && kv.Key != "config")
            {
                settings[kv.Key] = kv.Value?.DeepClone();
            }
        }

        return settings;
    }

    /// <summary>
    /// Reads bridge.config, applies <paramref name="mutator"/>, and writes the result.
    /// </summary>
    private async Task<WriteResult> MutateAsync(Func<JsonObject, WriteResult> mutator, CancellationToken ct)
    {
        var path = ResolvePath();
        // The file is never created here; every mutation needs an existing bridge.config, and a
        // missing file is reported as NotFound before the lock is taken.
        if (!File.Exists(path))
        {
            return WriteResult.NotFound($"Config file '{path}' was not found.");
        }

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var raw = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            JsonNode parsed;
            try
            {
                // The null-forgiving operator covers a literal null document; that case then fails
                // the object check below.
                parsed = JsonNode.Parse(raw, NodeOptions, ConfigurationJson.ReadOptions)!;
            }
            catch (JsonException ex)
            {
                _log.LogError(ex, "bridge.config is not valid JSON; refusing to write.");
                return WriteResult.Invalid($"bridge.config is not valid JSON: {ex.Message}");
            }

            if (parsed is not JsonObject root)
            {
                return WriteResult.Invalid("bridge.config root is not a JSON object.");
            }

            // Unknown root sections are left untouched; the edit touches only the bridges
            // subtree. The file's current types, read before the edit, scope the restamp below.
            var presentTypes = BridgeConfigSchemas.TypesPresent(root);

            // When the mutator fails the method returns here and the file is not written, so a
            // NotFound or Invalid result leaves the disk unchanged.
            var result = mutator(root);
            if (!result.Success)
            {
                return result;
            }

            // Every write restamps the config objects of this write's instances to their
            // type's current schema version (see BridgeConfigSchemas.Restamp). The restamp
            // follows the mutation in the same write, never precedes it.
            BridgeConfigSchemas.Restamp(root, presentTypes, _currentSchemaVersionForType);

            var body = root.ToJsonString(ConfigurationJson.WriteOptions);
            // One atomic, reader-safe rewrite of the whole document.
            ConfigFileWriter.WriteAtomic(path, body, null, ex =>
                _log.LogWarning(ex, "bridge.config write contended; retrying."));

            // The file change is handled by the process config watcher. Lifecycle reconciliation
            // happens there, not in this writer.
            _log.LogInformation("bridge.config mutated; configuration reload will reconcile bridge instances.");
            return result;
        }
        finally
        {
            _writeLock.Release();
        }
    }
}

/// <summary>Failure categorisation for mapping onto HTTP status codes in the API layer.</summary>
public enum WriteFailureKind
{
    None,
    NotFound,
    Conflict,
    Invalid
}

/// <summary>
/// High-level result of a bridge.config management operation.
/// </summary>
/// <param name="Id">
/// The Bridge instance Id an add minted — returned so the caller can act on it without a
/// follow-up read. <c>null</c> for operations that don't mint one.
/// </param>
public sealed record WriteResult(bool Success, WriteFailureKind FailureKind, string? Message, string? Id = null)
{
    public static WriteResult Ok(string? id = null) => new(true, WriteFailureKind.None, null, id);
    public static WriteResult NotFound(string msg) => new(false, WriteFailureKind.NotFound, msg);
    public static WriteResult Conflict(string msg) => new(false, WriteFailureKind.Conflict, msg);
    public static WriteResult Invalid(string msg) => new(false, WriteFailureKind.Invalid, msg);
}

/// <summary>
/// Typed, presence-aware patch for an existing Bridge instance's editable metadata. A null
/// field means "leave that field untouched". <see cref="ConnectionString"/> follows the
/// HostSettings secret-update semantics, so an unrelated save never overwrites it and clearing
/// must be an explicit act. <see cref="CommandTimeout"/> is not a secret and stays a plain
/// optional string.
/// </summary>
public sealed class InstancePatch
{
    /// <summary>New display name, or <c>null</c> to leave untouched.</summary>
    public string? Name { get; init; }

    /// <summary>New description, <c>""</c> clears, or <c>null</c> to leave untouched.</summary>
    public string? Description { get; init; }

    /// <summary>Connection-string disposition.</summary>
    public Core.API.HostSettings.SecretUpdate ConnectionString { get; init; }

    /// <summary>New command-timeout TimeSpan string, or <c>null</c> to leave untouched.</summary>
    public string? CommandTimeout { get; init; }
}
