using Microsoft.Extensions.Primitives;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Config.Migration;
using Selravo.Starter.Configuration;
using Selravo.Starter.Domain.Errors;
using Selravo.Starter.Services;
using Selravo.Starter.Startup;

namespace Selravo.Starter;

/// <summary>
/// Single source of services.config truth. Holds the parsed <c>services.config</c>
/// document in memory, watches the config file for changes, routes the
/// envelope and per-plugin schema passes through the migrators on every load,
/// writes the migrated file back whenever a pass produced a change, and exposes
/// the mutation methods.
/// </summary>
public sealed class ConfigService : IDesiredServiceSet, IDisposable
{
    private const string Component = "Service Starter";
    private const string ConfigFileName = "services.config";

    private readonly object _documentLock = new();
    private readonly ILogger<ConfigService> _logger;
    private readonly IConfiguration _configuration;
    private readonly ServiceModuleRegistry _registry;
    private readonly IReadOnlyList<IPluginSchemaMigrations> _configMigrations;
    private readonly MigrationRunner _envelopeMigrations;
    private readonly PluginSchemaPass _serviceSchemaPass;
    private readonly Func<string, SemVer>? _currentSchemaVersion;
    private readonly IDisposable? _configurationReload;
    private readonly SemaphoreSlim _configChangedLock = new(1, 1);
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private readonly string _configPath;

    // The loaded file as a node tree. Guarded by _documentLock; replaced as a
    // whole reference rather than mutated in place.
    private JsonObject _document = new();

    /// <summary>Raised after the file has reloaded successfully.</summary>
    public event EventHandler? ConfigChanged;

    public ConfigService(
        ILogger<ConfigService> logger,
        IConfiguration configuration,
        ServiceModuleRegistry registry,
        IReadOnlyList<IPluginSchemaMigrations> configMigrations)
    {
        _logger = logger;
        _configuration = configuration;
        _registry = registry;
        _configMigrations = configMigrations;
        _envelopeMigrations = ServicesMigrations.DocumentRunner();
        _serviceSchemaPass = ServicesMigrations.SchemaPass(configMigrations);
        _currentSchemaVersion = ServicesMigrations.SchemaAxis.CurrentVersionResolver(configMigrations);
        _configPath = Path.Combine(StarterPaths.Resolve(_configuration.GetValue<string>("Config"), "Config"), ConfigFileName);

        // OnChange(Func, Action) intentionally captures the token source, not a
        // single IChangeToken. Every IChangeToken is one-shot, so the source must
        // hand us a fresh token after every change. Caching one here would re-run the
        // reload handler exactly once and then go permanently deaf to
        // services.config edits without a service restart.
        _configurationReload = ChangeToken.OnChange(
            () => _configuration.GetReloadToken(),
            () => HandleConfigChangedAsync().ContinueWith(
                t => _logger.LogError(t.Exception, "{Component} unhandled error in config change handler", Component),
                TaskContinuationOptions.OnlyOnFaulted));

        // Initial load.
        HandleConfigChangedAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _configurationReload?.Dispose();
        _configChangedLock.Dispose();
        _saveLock.Dispose();
    }

    /// <summary>
    /// Test hook: re-runs the config-changed reload handler.
    /// Used by tests to drive the reload deterministically — writing the
    /// config file and awaiting this is equivalent to the file watcher
    /// firing, which is inherently racy and unreliable in CI environments.
    /// </summary>
    internal Task TriggerReloadForTestAsync() => HandleConfigChangedAsync();

    private async Task HandleConfigChangedAsync()
    {
        // A zero timeout makes this a non-blocking try-acquire: a reload that arrives while one is
        // running is dropped, not queued, so an edit landing mid-reload is only picked up by the
        // next change notification.
        if (!await _configChangedLock.WaitAsync(0))
            return; // Already processing a config change, drop this duplicate.

        try
        {
            await OnConfigurationChangedAsync();
        }
        finally
        {
            _configChangedLock.Release();
        }
    }

    /// <summary>
    /// Loads + parses the file, runs migrations, writes the migrated file,
    /// swaps the in-memory document, fires ConfigChanged. On parse or build
    /// failure the previous good state is kept.
    /// </summary>
    private async Task OnConfigurationChangedAsync()
    {
        try
        {
            // A missing file seeds an in-memory default but writes nothing and raises no
            // ConfigChanged; the file first appears on the first successful mutation.
            if (!File.Exists(_configPath))
            {
                // Fresh install — nothing on disk yet. Seed the document
                // with a default stack.
                var seed = DocumentProjection.SeedV1Document(StackId.New);
                lock (_documentLock) _document = seed;
                return;
            }

            // Reads the semaphore without taking it, so this is a snapshot; a save that starts
            // right after this check can still race the read below. Returning here also means the
            // external edit that triggered the reload is not applied by this pass.
            if (_saveLock.CurrentCount == 0)
                return; // A save is in flight — it will fire ConfigChanged itself.

            string raw = await File.ReadAllTextAsync(_configPath);

            JsonObject document = JsonNode.Parse(raw, documentOptions: ConfigurationJson.ReadOptions)?.AsObject()
                                  ?? new JsonObject();

            var version = VersionHeader.ReadDocumentVersion(document);
            // A pre-1.0 document already in the V1 shape is skipped by the envelope migrators;
            // running them on it would treat it as the older layout.
            var shapeV1 = version < new SemVer(1, 0, 0) && DocumentProjection.IsV1(document);
            var rendered = raw; // the file as loaded; a migrated render replaces it
            if (version < ReleaseVersion.Current && !shapeV1)
            {
                // The clone keeps the untouched tree so Render can compare it with the migrated
                // tree and decide whether anything actually moved.
                var before = (JsonObject)document.DeepClone();
                var migrated = _envelopeMigrations.Run(document, InMemoryMigrationContext.Empty);
                // Render works from the raw text as well as both trees, so an unchanged file is
                // not rewritten and the backup is written only when the envelope pass really
                // changed something.
                var envelope = DocumentMigrator.Render(raw, before, migrated);
                if (envelope.Moved)
                {
                    // The backup is keyed by the version read from the file, so each source
                    // version gets its own backup path.
                    ConfigFileWriter.WriteWithBackup(_configPath, envelope.Json, version);
                    rendered = envelope.Json;
                    _logger.LogInformation(
                        "{Component} migrated {File} from v{From} on load; backup written to {Backup}",
                        Component, ConfigFileName, version, ConfigFileWriter.BackupPathFor(_configPath, version));
                }

                document = migrated;
            }

            // The service-config schema pass, per service.
            if (_configMigrations.Count > 0)
            {
                var before = (JsonObject)document.DeepClone();
                var migrated = _serviceSchemaPass.Apply(document, InMemoryMigrationContext.Empty);
                // Rendered from the output of the envelope pass (or the raw file if that pass did
                // nothing), so the schema pass compares against what is now on disk.
                var run = DocumentMigrator.Render(rendered, before, migrated);
                if (run.Moved)
                {
                    // No backup on this pass; any backup from an envelope migration was already
                    // written above.
                    ConfigFileWriter.WriteAtomic(_configPath, run.Json);
                    rendered = run.Json;
                    _logger.LogInformation("{Component} ran service-config schema pass on load for {File}", Component, ConfigFileName);
                }

                document = migrated;
            }

            var services = ProjectDesiredSet(document);
            // The start-order graph is built before the swap, so a file that fails validation
            // never replaces the current document. The migrated file may already have been written
            // to disk even when it is rejected here.
            var result = StartupGraph.Build(services);

            if (result.IsFailure)
            {
                _logger.LogError("{Component} rejected {File}: {Error}. Keeping the previously loaded configuration.", Component, ConfigFileName, result.Error.Message);
                return;
            }

            lock (_documentLock)
            {
                _document = document;
            }

            // Raised outside _documentLock so handlers that read the document cannot deadlock
            // against it.
            ConfigChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} failed to reload {File}", Component, ConfigFileName);
        }
    }

    public IReadOnlyList<ServiceRecord> GetServiceRecords()
    {
        JsonObject document;
        // Only the reference is taken under the lock; the document is replaced as a whole and
        // never mutated in place, so reading it after the lock is released is consistent.
        lock (_documentLock) document = _document;
        return DocumentProjection.ReadServices(document);
    }

    public IReadOnlyList<StackRecord> GetStackRecords()
    {
        JsonObject document;
        lock (_documentLock) document = _document;
        return DocumentProjection.ReadStacks(document);
    }

    public JsonNode? GetServiceConfigJson(string id)
    {
        JsonObject document;
        lock (_documentLock) document = _document;
        return DocumentProjection.GetServiceConfig(document, id);
    }

    public IReadOnlyList<string> ListStackNames() => GetStackRecords().Select(s => s.Name).ToList();

    // --- IDesiredServiceSet (the starter's domain view) ---

    public IReadOnlyList<DesiredService> GetDesiredSet()
    {
        JsonObject document;
        lock (_documentLock) document = _document;
        return ProjectDesiredSet(document);
    }

    /// <summary>
    /// Projects the typed domain view the starter reconciles against: resolves
    /// each record through the module registry (unknown <c>type</c> logs and
    /// skips) and joins the stack-display map.
    /// </summary>
    private IReadOnlyList<DesiredService> ProjectDesiredSet(JsonObject doc)
    {
        // ToDictionary throws on a duplicate stack id, which ends up in the reload catch and keeps
        // the previous document.
        var stackMap = DocumentProjection.ReadStacks(doc)
            .ToDictionary(s => s.Id, s => s.Name, StringComparer.Ordinal);

        var services = new List<DesiredService>();
        foreach (var rec in DocumentProjection.ReadServices(doc))
        {
            if (!_registry.TryResolve(rec.Type, out var module))
            {
                _logger.LogWarning(
                    "{Component} skipping service {Id}: unknown type '{Type}' (no IServiceModule).",
                    Component, rec.Id, rec.Type);
                continue;
            }

            var config = DocumentProjection.GetServiceConfig(doc, rec.Id)
                         ?? new JsonObject();
            // A service whose stack id has no matching stack shows the raw id as its stack name
            // instead of failing.
            var stackName = stackMap.TryGetValue(rec.Stack, out var n) ? n : rec.Stack;
            services.Add(new DesiredService(
                rec.Id,
                rec.Stack,
                stackName,
                module.TypeName,
                rec.Name,
                rec.Enabled,
                config.DeepClone(),
                rec.DependsOn));
        }

        return services;
    }

    public async Task<bool> SetEnabledAsync(string id, bool enabled, CancellationToken cancellationToken = default)
    {
        var result = await SetEnabledResultAsync(id, enabled, cancellationToken);
        return result.IsSuccess;
    }

    /// <summary>
    /// Adds a new Instance and returns its minted Instance.id
    /// (<see cref="ServiceId"/>). Callers must always address the instance
    /// by the returned id, never by name.
    /// </summary>
    public async Task<Result<string>> AddServiceAsync(
        string typeName,
        string name,
        string stackId,
        JsonNode config,
        CancellationToken cancellationToken = default)
    {
        // Every mutation holds _saveLock across read-validate-persist, so two concurrent edits
        // cannot both start from the same snapshot and lose one of them.
        await _saveLock.WaitAsync(cancellationToken);
        Result<string> success;
        try
        {
            var doc = CloneForWrite();
            var services = DocumentProjection.ReadServices(doc);

            if (!DocumentProjection.ReadStacks(doc).Any(s => string.Equals(s.Id, stackId, StringComparison.Ordinal)))
                return Result.Failure<string>(ConfigErrors.StackNotFoundById(stackId));

            // Names only need to be unique within one stack and type, and are compared
            // case-insensitively: "Web" and "web" clash, but the same name under another type is
            // allowed.
            if (services.Any(r => string.Equals(r.Stack, stackId, StringComparison.Ordinal) &&
                                  string.Equals(r.Type, typeName, StringComparison.Ordinal) &&
                                  string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Result.Failure<string>(ConfigErrors.NameAlreadyExists(name));

            var id = DocumentProjection.MintUniqueId(services.Select(r => r.Id), ServiceId.New);
            // New services are always added disabled; enabling them is a separate SetEnabled call.
            doc = DocumentProjection.AppendService(doc, id, name, typeName, stackId, false, config);
            await PersistLockedAsync(doc, cancellationToken);
            success = Result.Success(id);
        }
        finally
        {
            _saveLock.Release();
        }

        // Raised after the lock is released, so a handler that calls back into a mutation does not
        // deadlock on _saveLock.
        ConfigChanged?.Invoke(this, EventArgs.Empty);
        return success;
    }

    /// <summary>Updates the display name and config payload (type is immutable).</summary>
    public async Task<Result> UpdateServiceAsync(string id, string name, JsonNode config, CancellationToken cancellationToken = default)
    {
        await _saveLock.WaitAsync(cancellationToken);
        try
        {
            var doc = CloneForWrite();
            var services = DocumentProjection.ReadServices(doc);
            var rec = services.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
            if (rec is null)
                return Result.Failure(ConfigErrors.InstanceNotFound(id));

            if (services.Any(r =>
                    !string.Equals(r.Id, id, StringComparison.Ordinal) &&
                    string.Equals(r.Stack, rec.Stack, StringComparison.Ordinal) &&
                    string.Equals(r.Type, rec.Type, StringComparison.Ordinal) &&
                    string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Result.Failure(ConfigErrors.NameAlreadyExists(name));

            doc = DocumentProjection.ReplaceServiceConfig(doc, id, name, config);
            await PersistLockedAsync(doc, cancellationToken);
        }
        finally
        {
            _saveLock.Release();
        }

        ConfigChanged?.Invoke(this, EventArgs.Empty);
        return Result.Success();
    }

    public async Task<Result> SetEnabledResultAsync(string id, bool enabled, CancellationToken cancellationToken = default)
    {
        await _saveLock.WaitAsync(cancellationToken);
        try
        {
            var doc = CloneForWrite();
            var rec = DocumentProjection.ReadServices(doc)
                .FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
            if (rec is null)
                return Result.Failure(ConfigErrors.InstanceNotFound(id));

            // A no-op toggle returns success without writing or raising ConfigChanged; the same
            // applies to moving a service to the stack it is already in.
            if (rec.Enabled == enabled)
                return Result.Success();

            doc = DocumentProjection.SetEnabled(doc, id, enabled);
            await PersistLockedAsync(doc, cancellationToken);
        }
        finally
        {
            _saveLock.Release();
        }

        ConfigChanged?.Invoke(this, EventArgs.Empty);
        return Result.Success();
    }

    /// <summary>Moves an Instance to another Stack by id.</summary>
    public async Task<Result> SetStackAsync(string id, string stackId, CancellationToken cancellationToken = default)
    {
        await _saveLock.WaitAsync(cancellationToken);
        try
        {
            var doc = CloneForWrite();
            var rec = DocumentProjection.ReadServices(doc)
                .FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
            if (rec is null)
                return Result.Failure(ConfigErrors.InstanceNotFound(id));

            if (string.Equals(rec.Stack, stackId, StringComparison.Ordinal))
                return Result.Success();

            if (!DocumentProjection.ReadStacks(doc).Any(s => string.Equals(s.Id, stackId, StringComparison.Ordinal)))
                return Result.Failure(ConfigErrors.StackNotFoundById(stackId));

            doc = DocumentProjection.SetStack(doc, id, stackId);
            await PersistLockedAsync(doc, cancellationToken);
        }
        finally
        {
            _saveLock.Release();
        }

        ConfigChanged?.Invoke(this, EventArgs.Empty);
        return Result.Success();
    }

    public async Task<Result> DeleteServiceAsync(string id, CancellationToken cancellationToken = default)
    {
        await _saveLock.WaitAsync(cancellationToken);
        try
        {
            var doc = CloneForWrite();
            if (!DocumentProjection.ReadServices(doc).Any(r => string.Equals(r.Id, id, StringComparison.Ordinal)))
                return Result.Failure(ConfigErrors.InstanceNotFound(id));

            doc = DocumentProjection.RemoveService(doc, id);
            await PersistLockedAsync(doc, cancellationToken);
        }
        finally
        {
            _saveLock.Release();
        }

        ConfigChanged?.Invoke(this, EventArgs.Empty);
        return Result.Success();
    }

    public async Task<Result<StackRecord>> AddStackAsync(string name, CancellationToken cancellationToken = default)
    {
        await _saveLock.WaitAsync(cancellationToken);
        StackRecord stack;
        try
        {
            var doc = CloneForWrite();
            var stacks = DocumentProjection.ReadStacks(doc);
            if (stacks.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Result.Failure<StackRecord>(ConfigErrors.StackAlreadyExists(name));

            var id = DocumentProjection.MintUniqueId(stacks.Select(s => s.Id), StackId.New);
            doc = DocumentProjection.AppendStack(doc, id, name);
            await PersistLockedAsync(doc, cancellationToken);
            stack = new StackRecord(id, name);
        }
        finally
        {
            _saveLock.Release();
        }

        ConfigChanged?.Invoke(this, EventArgs.Empty);
        return Result.Success(stack);
    }

    /// <summary>
    /// Renames a Stack. Instances reference the stack by its immutable id, so
    /// rename is a display-only change: the id, and every instance's pointer
    /// to it, is untouched (this is why the id/name split exists).
    /// </summary>
    public async Task<Result> RenameStackAsync(string id, string name, CancellationToken cancellationToken = default)
    {
        await _saveLock.WaitAsync(cancellationToken);
        try
        {
            var doc = CloneForWrite();
            var stacks = DocumentProjection.ReadStacks(doc);
            if (!stacks.Any(s => string.Equals(s.Id, id, StringComparison.Ordinal)))
                return Result.Failure(ConfigErrors.StackNotFoundById(id));

            if (stacks.Any(s => !string.Equals(s.Id, id, StringComparison.Ordinal) &&
                                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Result.Failure(ConfigErrors.StackAlreadyExists(name));

            doc = DocumentProjection.RenameStack(doc, id, name);
            await PersistLockedAsync(doc, cancellationToken);
        }
        finally
        {
            _saveLock.Release();
        }

        ConfigChanged?.Invoke(this, EventArgs.Empty);
        return Result.Success();
    }

    public async Task<Result> DeleteStackAsync(string id, CancellationToken cancellationToken = default)
    {
        await _saveLock.WaitAsync(cancellationToken);
        try
        {
            var doc = CloneForWrite();
            var stacks = DocumentProjection.ReadStacks(doc);
            if (!stacks.Any(s => string.Equals(s.Id, id, StringComparison.Ordinal)))
                return Result.Failure(ConfigErrors.StackNotFoundById(id));

            var inUse = DocumentProjection.ReadServices(doc).Count(r => string.Equals(r.Stack, id, StringComparison.Ordinal));
            // A stack can only be deleted once it is empty, so no service is left pointing at a
            // missing stack id.
            if (inUse > 0)
                return Result.Failure(ConfigErrors.StackHasServices(id));

            doc = DocumentProjection.RemoveStack(doc, id);
            await PersistLockedAsync(doc, cancellationToken);
        }
        finally
        {
            _saveLock.Release();
        }

        ConfigChanged?.Invoke(this, EventArgs.Empty);
        return Result.Success();
    }

    public async Task<string?> GetConfigAsJsonAsync(string configFile, CancellationToken cancellationToken = default)
    {
        var configDir = Path.GetDirectoryName(_configPath)!;
        var filePath = Path.Combine(configDir, configFile);
        // Rejects a configFile that leads out of the config directory, such as "../x" or a rooted
        // path, and only overwrites files that already exist.
        if (!IsInConfigDirectory(configDir, filePath) || !File.Exists(filePath))
            return null;

        return await File.ReadAllTextAsync(filePath, cancellationToken);
    }

    public async Task<bool> SaveConfigAsJsonAsync(string configFile, string json, CancellationToken cancellationToken = default)
    {
        var configDir = Path.GetDirectoryName(_configPath)!;
        var filePath = Path.Combine(configDir, configFile);
        if (!IsInConfigDirectory(configDir, filePath) || !File.Exists(filePath))
            return false;

        // The raw-JSON save path funnels through the same atomic writer as the
        // managed mutations, and a managed-file save also swaps the in-memory
        // document so the reconciler sees the edit immediately.
        var fireConfigChanged = false;
        await _saveLock.WaitAsync(cancellationToken);
        try
        {
            // Ordinal comparison of the combined paths: the managed file is only recognised when
            // configFile matches its name exactly, so "./services.config" or a different letter
            // case writes the file without swapping the in-memory document. No migration runs on
            // this path.
            JsonObject? document = null;
            if (string.Equals(filePath, _configPath, StringComparison.Ordinal))
            {
                document = JsonNode.Parse(json, documentOptions: ConfigurationJson.ReadOptions)
                           ?.AsObject() ?? new JsonObject();
                var result = StartupGraph.Build(ProjectDesiredSet(document));
                if (result.IsFailure)
                {
                    _logger.LogError("{Component} rejected {File}: {Error}", Component, configFile, result.Error.Message);
                    return false;
                }
            }

            ConfigFileWriter.WriteAtomic(filePath, json);

            if (document is not null)
            {
                lock (_documentLock)
                {
                    _document = document;
                }

                fireConfigChanged = true;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} failed to save config file {File}", Component, configFile);
            return false;
        }
        finally
        {
            _saveLock.Release();
            // Raised in finally after the release, and only on a successful managed-file save.
            if (fireConfigChanged)
                ConfigChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static bool IsInConfigDirectory(string configDir, string filePath)
    {
        // An empty directory stands for the working directory. The trailing separator stops a
        // sibling such as "Config2" from matching the prefix "Config".
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(configDir) ? "." : configDir);
        if (!Path.EndsInDirectorySeparator(baseDir))
            baseDir += Path.DirectorySeparatorChar;
        return Path.GetFullPath(filePath).StartsWith(baseDir, StringComparison.Ordinal);
    }

    private JsonObject CloneForWrite()
    {
        lock (_documentLock)
        {
            // Mutations work on a deep copy so a failed validation or write leaves the live
            // document untouched.
            return _document.DeepClone().AsObject();
        }
    }

    /// <summary>
    /// Atomically writes the new document to disk and only then swaps it into
    /// the in-memory copy, so a failed write can't leave a phantom change
    /// pending. Before the write, every service-carrying type is re-stamped
    /// at the starter's current reconciliation-axis version
    /// (<see cref="ServicesMigrations.SchemaAxis"/>) — an edit through a
    /// starter mutation path (enable toggle, move-stack) vouches the
    /// types it touched in the current schema.
    /// </summary>
    private async Task PersistLockedAsync(JsonObject newDoc, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> typeNames;
        lock (_documentLock)
        {
            // Type names come from the current document, not the new one, so a type that was just
            // added is not re-stamped by this call.
            typeNames = ServicesMigrations.SchemaAxis.TypesPresent(_document);
        }

        ServicesMigrations.SchemaAxis.Restamp(newDoc, typeNames, _currentSchemaVersion);

        // Atomic write: the original stays intact until the move-over.
        var json = newDoc.ToJsonString(ConfigurationJson.WriteOptions);
        try
        {
            // The in-memory swap follows the write, so after a failed write memory still matches
            // the disk; the exception is rethrown and the caller's finally releases the lock.
            ConfigFileWriter.WriteAtomic(_configPath, json);
            lock (_documentLock)
            {
                _document = newDoc;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} failed to persist {File} to {Path}", Component, ConfigFileName, _configPath);
            throw;
        }

        await Task.CompletedTask;
    }
}
