using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Migration;
using Selravo.Explorer.Migration.Sources;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Services;

/// <summary>
/// Source-library CRUD over <c>Config/sources.config</c>: load, save, list, mutate records,
/// and seed defaults — with hot-reload and atomic-file write coordination.
///
/// Instances are keyed by an app-managed immutable id (<see cref="SourceId"/>), with the
/// display name a unique editable attribute. The file holds a v2 map keyed by id
/// (<c>{ "sources": { id: { name, type, config } } }</c>); a pre-list document is still read
/// through its per-type sections. The public CRUD surface goes through
/// <see cref="SourcesProjection"/>, and the document is rendered to disk through
/// <see cref="ConfigurationJson.WriteOptions"/>.
/// </summary>
internal sealed class SourceConfigService : IDisposable
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<SourceConfigService> _logger;
    private readonly IDisposable _configurationReload;
    private readonly MigrationRunner? _migrationRunner;
    private readonly Func<string, SemVer> _currentSchemaVersion;
    private readonly SemaphoreSlim _configChangedLock = new(1, 1);
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private readonly object _documentLock = new();
    private JsonObject _document = new();
    private volatile string _configPath = string.Empty;

    // Request-time coalescing. ChangeToken.OnChange callbacks run synchronously on the
    // filesystem-watcher thread, so flag the request and drain it on the single serialized
    // load loop. A second request raised mid-load sets the flag again; the loop notices and
    // reloads once more, leaving exactly one load in flight and at most one more pending.
    private int _pendingReload;

    // Set (under _documentLock) when the last reload threw: sources.config is unreadable, so
    // the document the service is holding is stale. Source edits are refused until a
    // reload succeeds, so a bad edit cannot be written over a file that simply wouldn't read.
    private bool _loadFailed;

    public event EventHandler? ConfigChanged;

    private static readonly JsonSerializerOptions _readOptions = new(JsonSerializerOptions.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public SourceConfigService(
        IConfiguration configuration,
        ILogger<SourceConfigService> logger,
        MigrationRunner? migrationRunner = null,
        IEnumerable<ISourceLibraryMigrations>? libraryMigrations = null)
    {
        _configuration = configuration;
        _logger = logger;
        _migrationRunner = migrationRunner;
        _currentSchemaVersion = ExplorerConfigFiles.SourcesSchemaAxis
            .CurrentVersionResolver(SourceLibrarySchemaMigrations.For([.. libraryMigrations ?? []]));

        _configurationReload = ChangeToken.OnChange(
            () => _configuration.GetReloadToken(),
            () => HandleConfigChangedAsync().ContinueWith(
                t => _logger.LogError(t.Exception, "Error handling config change"),
                TaskContinuationOptions.OnlyOnFaulted));
    }

    /// <summary>
    /// Loads the initial document. Call once at host startup; later changes arrive through the
    /// <see cref="IConfiguration"/> reload token subscribed in the constructor.
    /// </summary>
    public Task InitializeAsync(CancellationToken ct = default)
    {
        return HandleConfigChangedAsync();
    }

    /// <summary>
    /// Snapshot of every source record from the current document. Useful for GUIs that need
    /// to select an instance by name (the display attribute) but act by <c>id</c>.
    /// </summary>
    public IReadOnlyList<SourceRecordView> GetSourceRecords()
    {
        JsonObject snapshot;
        lock (_documentLock)
        {
            // Only the reference is taken under the lock. The document is never mutated in place
            // after it is published, because edits replace it with a fresh clone.
            snapshot = _document;
        }

        return SourcesProjection.ReadRecords(snapshot);
    }

    /// <summary>
    /// Snapshot of one source record by id, or null if not present.
    /// </summary>
    public SourceRecordView? GetSourceRecord(string id) =>
        GetSourceRecords().FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Immutable log-enrichment identity for a source, resolved from the current document so
    /// renaming a source (which changes only the mutable Name) never rewrites a value already
    /// captured on a log event. Falls back to the id alone when the source is unknown.
    /// </summary>
    public IReadOnlyDictionary<string, string> BuildLogIdentity(string id)
    {
        var record = GetSourceRecord(id);
        return record is not null
            ? BuildLogIdentity(record.Id, record.Name)
            : new Dictionary<string, string> { ["SourceId"] = id };
    }

    /// <summary>
    /// Log-enrichment identity for a source, taking its identifier and display name directly
    /// (used on the create path before the record is persisted).
    /// </summary>
    public IReadOnlyDictionary<string, string> BuildLogIdentity(string sourceId, string sourceName) =>
        new Dictionary<string, string>
        {
            ["SourceId"] = sourceId,
            ["SourceName"] = sourceName
        };

    /// <summary>
    /// Raw per-id source JSON from the file, or null if not present. Backs the
    /// IConfigurableInstancePlugin.GetInstanceConfigJson host wrapper.
    /// </summary>
    public JsonNode? GetSourceConfigJson(string id)
    {
        JsonObject snapshot;
        lock (_documentLock)
        {
            snapshot = _document;
        }

        // Reads the sources node as an object keyed by id; a document without one yields null.
        if (snapshot["sources"] is JsonObject sourcesObj && sourcesObj[id] is JsonObject record)
        {
            return record["config"];
        }

        return null;
    }

    /// <summary>
    /// Reads a per-pluginType section and deserializes into a per-instance POCO dictionary.
    /// Returns null if no such plugin type section is present. A v2 list is projected per type;
    /// a pre-list document is read from its per-type section.
    /// </summary>
    public IReadOnlyDictionary<string, TConfig>? GetSection<TConfig>(string sourceType)
    {
        JsonObject snapshot;
        lock (_documentLock)
        {
            snapshot = _document;
        }

        if (SourcesProjection.IsV2(snapshot))
        {
            return SourcesProjection.ReadSection<TConfig>(snapshot, sourceType);
        }

        var section = snapshot[sourceType];
        if (section is null)
        {
            return null;
        }

        // Property names are matched case-insensitively on top of the Web defaults.
        return JsonSerializer.Deserialize<Dictionary<string, TConfig>>(section, _readOptions);
    }

    /// <summary>
    /// Names of instances under a source plugin section. A v2 list is projected through the
    /// record shim; a pre-list document yields the keys of its per-type section. An absent
    /// section yields an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string>? GetNames(string sourceType)
    {
        JsonObject snapshot;
        lock (_documentLock)
        {
            snapshot = _document;
        }

        if (SourcesProjection.IsV2(snapshot))
        {
            return SourcesProjection.ReadNames(snapshot, sourceType);
        }

        // A document without the v2 list is read by its per-type section, where each key serves as
        // both id and name.
        if (snapshot[sourceType] is JsonObject legacySection)
        {
            return legacySection
                .Select(kv => kv.Key)
                .ToDictionary(k => k, k => k, StringComparer.Ordinal);
        }

        // A missing section yields an empty dictionary, never null, in this path.
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Appends a new source record with a freshly minted immutable id.
    /// Returns the assigned id on success, <see cref="Error.EntityAlreadyExists"/> if
    /// the name already exists, or an error if the file could not be persisted.
    /// </summary>
    /// <param name="sourceType">The source-plugin type name key of the new record.</param>
    /// <param name="name">The display name to attach.</param>
    /// <param name="config">The new record's config; the shim renders it under the plugin's own type info.</param>
    /// <param name="configTypeInfo">
    /// Source-generated <see cref="JsonTypeInfo"/> for the per-source POCO. Null falls back to
    /// the generic overload.
    /// </param>
    /// <param name="ct">Cancellation token observed while acquiring the save lock.</param>
    /// <returns>The assigned id on success; <c>EntityAlreadyExists</c> if the name is already in
    /// use; a persistence error if the file could not be written.</returns>
    public async Task<Result<string>> AddRecordAsync<TConfig>(
        string sourceType, string name, TConfig config, CancellationToken ct,
        JsonTypeInfo? configTypeInfo = null)
    {
        await _saveLock.WaitAsync(ct);
        try
        {
            var snapshot = CloneForWrite();
            var existing = SourcesProjection.ReadRecords(snapshot);

            // Names are compared case-insensitively, so "Main" and "main" collide, while ids are
            // compared ordinally.
            if (existing.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return Result.Failure<string>(Error.EntityAlreadyExists("Source", name));
            }

            // Existing ids are passed in so the minted id cannot collide with one already in the
            // file.
            var id = SourcesProjection.MintUniqueId(existing.Select(r => r.Id), SourceId.New);

            var updated = configTypeInfo is null
                ? SourcesProjection.AppendRecord(snapshot, id, name, sourceType, config)
                : SourcesProjection.AppendRecord(snapshot, id, name, sourceType, (object?)config, configTypeInfo);

            var persisted = await PersistLockedAsync(updated, ct);
            return persisted.IsFailure ? Result.Failure<string>(persisted.Error) : Result.Success(id);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Replaces the record keyed by <paramref name="id"/> with a new display name and config.
    /// Assignments elsewhere reference the source by id, so they travel with the record.
    /// </summary>
    /// <param name="id">The app-managed id of the record to replace.</param>
    /// <param name="name">The new display name, unique among the other sources.</param>
    /// <param name="config">The replacement record's config.</param>
    /// <param name="configTypeInfo">Source-generated <see cref="JsonTypeInfo"/>; see <see cref="AddRecordAsync{TConfig}"/> for fallback semantics.</param>
    /// <param name="ct">Cancellation token observed while acquiring the save lock.</param>
    /// <returns>Success once persisted; <c>EntityNotFound</c> if <paramref name="id"/> is unknown;
    /// <c>EntityAlreadyExists</c> if <paramref name="name"/> collides with another source's name.</returns>
    public async Task<Result> UpdateRecordAsync<TConfig>(
        string id, string name, TConfig config, CancellationToken ct,
        JsonTypeInfo? configTypeInfo = null)
    {
        await _saveLock.WaitAsync(ct);
        try
        {
            var snapshot = CloneForWrite();
            var existing = SourcesProjection.ReadRecords(snapshot);

            if (!existing.Any(r => string.Equals(r.Id, id, StringComparison.Ordinal)))
            {
                return Result.Failure(Error.EntityNotFound("Source", id));
            }

            // Uniqueness is scoped to OTHER records — an edit may keep its own name or move it.
            if (existing.Any(r => !string.Equals(r.Id, id, StringComparison.Ordinal)
                               && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return Result.Failure(Error.EntityAlreadyExists("Source", name));
            }

            var updated = configTypeInfo is null
                ? SourcesProjection.ReplaceRecord(snapshot, id, name, config)
                : SourcesProjection.ReplaceRecord(snapshot, id, name, (object?)config, configTypeInfo);

            var persisted = await PersistLockedAsync(updated, ct);
            return persisted.IsFailure ? persisted : Result.Success();
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Sets whether the record is enabled. Nothing is written when the record is already in
    /// the requested state.
    /// </summary>
    public async Task<Result> SetEnabledAsync(string id, bool enabled, CancellationToken ct)
    {
        await _saveLock.WaitAsync(ct);
        try
        {
            var snapshot = CloneForWrite();
            var existing = SourcesProjection.ReadRecords(snapshot);
            var match = existing.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
            if (match is null)
            {
                return Result.Failure(Error.EntityNotFound("Source", id));
            }

            // Already in the requested state — no write needed.
            if (match.Enabled == enabled)
            {
                return Result.Success();
            }

            var updated = SourcesProjection.SetEnabled(snapshot, id, enabled);
            var persisted = await PersistLockedAsync(updated, ct);
            return persisted.IsFailure ? persisted : Result.Success();
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Removes the record keyed by <paramref name="id"/>.
    /// </summary>
    /// <param name="id">The app-managed id of the record to remove.</param>
    /// <param name="ct">Cancellation token observed while acquiring the save lock.</param>
    /// <returns>Success once persisted, or <c>EntityNotFound</c> if no record has that id.</returns>
    public async Task<Result> DeleteRecordAsync(string id, CancellationToken ct)
    {
        await _saveLock.WaitAsync(ct);
        try
        {
            var snapshot = CloneForWrite();
            var existing = SourcesProjection.ReadRecords(snapshot);
            if (!existing.Any(r => string.Equals(r.Id, id, StringComparison.Ordinal)))
            {
                return Result.Failure(Error.EntityNotFound("Source", id));
            }

            var updated = SourcesProjection.RemoveRecord(snapshot, id);
            var persisted = await PersistLockedAsync(updated, ct);
            return persisted.IsFailure ? persisted : Result.Success();
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Returned when the live document could not be loaded last time around: writing now would
    /// overwrite content the user still has, so the edit is refused until a reload succeeds.
    /// </summary>
    private static Error Unread() =>
        Error.EntityInvalidOperation(
            "Source",
            "sources.config could not be read, so this host is holding the document it had and will not " +
            "overwrite the file. Fix or remove sources.config; it is re-read without a restart.");

    private JsonObject CloneForWrite()
    {
        // An empty path means no load has run yet; CloneForWrite is the guard for every edit path.
        if (string.IsNullOrEmpty(_configPath))
        {
            throw new InvalidOperationException("Config path not yet resolved — initial load has not completed.");
        }

        lock (_documentLock)
        {
            // Deep copy by round-tripping through text, so the edit can mutate its copy while
            // readers keep the live document untouched until the write succeeds.
            return JsonNode.Parse(_document.ToJsonString())!.AsObject();
        }
    }

    /// <summary>
    /// Caller must already hold <see cref="_saveLock"/>. Restamps the schema version on
    /// <paramref name="newDoc"/> in place, writes it, and assigns it to _document only after
    /// the file write succeeds.
    /// </summary>
    private Task<Result> PersistLockedAsync(JsonObject newDoc, CancellationToken ct)
    {
        // A reload that failed left the document stale; refuse the edit rather than write the
        // stale document over the file.
        lock (_documentLock)
        {
            // Refused before any write: after a failed reload, _document is the last good copy,
            // and rendering an edit from it would replace whatever the user has on disk.
            if (_loadFailed)
            {
                return Task.FromResult(Result.Failure(Unread()));
            }
        }

        try
        {
            // Restamp before the write below — which renders newDoc — so the stamp
            // always lands on disk, not just in memory.
            IReadOnlyList<string> typesPresent;
            lock (_documentLock)
            {
                // Types are read from the live document, not from newDoc, so the stamp reflects
                // what was loaded rather than what this edit added or removed.
                typesPresent = ExplorerConfigFiles.SourcesSchemaAxis.TypesPresent(_document);
            }

            ExplorerConfigFiles.SourcesSchemaAxis.Restamp(newDoc, typesPresent, _currentSchemaVersion);

            _logger.LogDebug(
                "Persisting sources.config ({SourceCount} sources)",
                (newDoc["sources"] as JsonObject)?.Count ?? 0);

            // Atomic write through ConfigurationJson.WriteOptions.
            ConfigFileWriter.WriteAtomic(
                _configPath,
                newDoc.ToJsonString(ConfigurationJson.WriteOptions),
                null,
                ex => _logger.LogWarning(ex, "sources.config write contended; retrying."));

            lock (_documentLock)
            {
                // Assigned only after WriteAtomic returns, so a failed write leaves _document
                // matching the file that is still on disk.
                _document = newDoc;
            }

            ConfigChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist sources.config to {Path}", _configPath);
            // Rethrown, not turned into a failed Result: callers see persistence errors as
            // exceptions, and _document is left as it was.
            throw;
        }

        return Task.FromResult(Result.Success());
    }

    /// <summary>
    /// Ids of records without a plugin type that were already warned about; each is warned once.
    /// </summary>
    private readonly HashSet<string> _typelessWarned = new(StringComparer.Ordinal);

    private void WarnTypelessRecords(JsonObject doc)
    {
        foreach (var (id, name) in SourcesProjection.RecordsWithoutType(doc))
        {
            // Add returns false for an id already seen, so each typeless record is logged once per
            // process lifetime, not once per reload.
            if (!_typelessWarned.Add(id))
                continue;

            _logger.LogWarning(
                "Source {Id} ({Name}) in sources.config has no plugin type, so it cannot run. "
                + "Remove it and add it again with the plugin it should use.",
                id, name);
        }
    }

    private async Task HandleConfigChangedAsync()
    {
        // Flag the request before checking the lock. If a load is already in flight, it picks
        // up this flag when it finishes; if not, the single drain below does. Either way one
        // load per change token can never become one thread per change token.
        Interlocked.Exchange(ref _pendingReload, 1);

        // Fail fast if a reload is already in progress — change-token storms should coalesce, not pile up.
        // The pending flag is what makes this safe to skip.
        var acquired = await _configChangedLock.WaitAsync(0);
        if (!acquired)
        {
            return;
        }

        try
        {
            // Exchange clears the flag and tests it in one step; a request raised during a load
            // sets it to 1 again, which costs one more pass. Ten changes in a burst give at most
            // two loads.
            while (Interlocked.Exchange(ref _pendingReload, 0) == 1)
            {
                await OnConfigurationChangedAsync();
            }
        }
        finally
        {
            _configChangedLock.Release();
        }

        // A request raised after the last check but before the release found the lock held and
        // returned; take the lock again so that request is still loaded.
        if (Volatile.Read(ref _pendingReload) == 1)
        {
            await HandleConfigChangedAsync();
        }
    }

    /// <summary>
    /// Body of the change-token reload, serialized by HandleConfigChangedAsync. A reload is
    /// skipped while an edit holds _saveLock; that edit commits its own document.
    /// </summary>
    private async Task OnConfigurationChangedAsync()
    {
        try
        {
            _configPath = ResolveConfigPath();

            string configText;
            JsonObject canonical;

            // A missing file is not a failure: a seed document is held in memory only, and nothing
            // is written until the first edit.
            if (!File.Exists(_configPath))
            {
                // No sources.config on disk: hold a fresh seed document in memory.
                var seeded = SourcesProjection.SeedV1Document();
                lock (_documentLock)
                {
                    _document = seeded;
                    // Clearing the flag here lets edits proceed and create the file, even if an
                    // earlier reload had failed.
                    _loadFailed = false;
                }
                return;
            }

            // Skip the reload while an edit holds _saveLock; that edit assigns its own document
            // after writing, and the watcher event its write raises needs no reread. CurrentCount
            // is only a hint, since an edit may take the lock right after this check.
            if (_saveLock.CurrentCount == 0)
            {
                return;
            }

            var read = await File.ReadAllTextAsync(_configPath);

            configText = read;
            var parsed = JsonNode.Parse(configText, documentOptions: ConfigurationJson.ReadOptions);
            canonical = parsed?.AsObject() ?? new JsonObject();

            // Run the declarative migration chain so the service holds the current-schema
            // shape. When the chain moved the document, the file is rewritten with a backup
            // of the previous version.
            if (_migrationRunner != null)
            {
                // The untouched copy is kept because Run may change canonical in place, and Render
                // compares the text, the original and the migrated form to decide whether anything
                // moved.
                var reloadSource = (JsonObject)canonical.DeepClone();
                var migrated = _migrationRunner.Run(canonical, MigrationContext());
                var reloadRender = DocumentMigrator.Render(configText, reloadSource, migrated);
                // Drained after every run, so notices from one load are not reported again on the
                // next one.
                foreach (var notice in MigrationNotices.Drain())
                    _logger.LogError(
                        "Configuration: {Message} (key: {ConfigurationKey})",
                        notice.Message,
                        notice.Path);

                if (reloadRender.Moved)
                {
                    // Written only when the chain moved the version, with a backup named after the
                    // old version; the rewrite raises a further change token, which reloads an
                    // already current file.
                    ConfigFileWriter.WriteWithBackup(_configPath, reloadRender.Json, reloadRender.VersionBefore);
                    _logger.LogInformation(
                        "Migrated sources.config from v{From} on load; backup written to {Backup}",
                        reloadRender.VersionBefore,
                        ConfigFileWriter.BackupPathFor(_configPath, reloadRender.VersionBefore));
                }

                canonical = migrated;
            }

            // Duplicate ids cannot be addressed, so the file as written cannot be applied.
            SourcesProjection.AssertIdsUnique(canonical);

            lock (_documentLock)
            {
                // _document and _loadFailed are changed together under one lock, so
                // PersistLockedAsync never sees a new document still flagged as failed.
                _document = canonical;
                _loadFailed = false;
            }

            WarnTypelessRecords(canonical);

            ConfigChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Keep the previous document, but record that it is now stale so edits are refused
            // rather than written over a file that would not parse.
            lock (_documentLock)
            {
                _loadFailed = true;
            }
            _logger.LogError(
                ex,
                "Failed to reload sources config; holding the previous document. Source edits are "
                + "refused and sources.config will NOT be overwritten until it reads cleanly again.");
        }
    }

    private string ResolveConfigPath()
    {
        var basePath = SelravoPathResolver.Resolve(
            _configuration.GetValue<string>("Config"), "Explorer", "Config");

        return Path.Combine(basePath, "sources.config");
    }

    /// <summary>
    /// Context the MigrationRunner consults on load. The host client identity is read from the
    /// host's settings.config.
    /// </summary>
    private InMemoryMigrationContext MigrationContext()
    {
        // Settings are resolved from a separate configuration key; the context is rebuilt on every
        // load, so the host client id tracks the current settings file.
        var settingsRoot = SelravoPathResolver.Resolve(
            _configuration.GetValue<string>("Settings"), "Explorer", "Settings");
        var settingsPath = Path.Combine(settingsRoot, "settings.config");

        return new InMemoryMigrationContext(new Dictionary<string, string>(), new Dictionary<string, string>())
        {
            HostClientId = SameAsHostAuth.ReadSettingsFile(settingsPath, "Explorer")
        };
    }

    public void Dispose()
    {
        // Stops the reload subscription; a load already running still completes.
        _configurationReload?.Dispose();
    }
}
