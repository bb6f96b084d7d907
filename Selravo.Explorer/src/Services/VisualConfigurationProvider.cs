using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Migration;
using Selravo.Core.Domain.Abstractions;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selravo.Explorer.Migration.Sources;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Services;

internal sealed class VisualConfigurationProvider : IHostedService
{
    private readonly ILogger<VisualConfigurationProvider> _logger;
    private readonly string _configPath;
    private readonly SemaphoreSlim _lock;
    private readonly SourceConfigService? _sourceConfig;
    private readonly MigrationRunnerSet? _migrationRunners;
    private readonly SourceMetricsTracker? _metrics;

    private Dictionary<string, Folder> _folders = new();
    private Dictionary<string, IVisual> _visualConfigs = new();
    private JsonSerializerOptions? _loadOptions;

    // OPTIMIZATION: Cached immutable views rebuilt under _lock on every write.
    // GetFolders / GetVisualCount / GetInformationNodes are polled by every
    // Explorer UI instance on layout change (e.g. after a trend loads and the
    // sidebar reloads). Reading these under _lock made that poll contend with
    // trend / context window reads. Snapshots are published as a single
    // reference assignment (atomic on .NET), so lock-free readers always see a
    // complete, consistent view.
    private volatile IReadOnlyList<Folder> _foldersSnapshot = Array.Empty<Folder>();
    private volatile IReadOnlyList<InformationNode> _informationNodesSnapshot = Array.Empty<InformationNode>();
    private volatile int _visualCountSnapshot;

    // v8.4 (F-045): trend schemas are not part of the visual model —
    // since F-040 they live in trends.config but were leaking into
    // every VisualSummary on top of not being writable at all. Kept in
    // a JsonObject purely to preserve them verbatim on write.
    private JsonObject _trendSchemas = new();

    // Format-version tokens of the documents as found on disk, tracked
    // separately per file: migration-6.7 M2 gave folders.config the same
    // checked read -> migrate -> Save contract trends.config has had all
    // along, so a post-migration disk write here must stamp the migrated
    // baseline instead of writing the document back headerless (which made
    // the v6 runner migrate it again on the next load).
    private SemVer _foldersVersionOnDisk = SemVer.Zero;
    private SemVer _trendsVersionOnDisk = SemVer.Zero;

    // Failed-read guards (migration-6.7 M2): a document that exists but could
    // not be read must not be stomped for the rest of the process's lifetime.
    // When a file's load throws, LoadFolders/LoadVisuals keep their empty
    // initial state (the pre-existing fail-soft startup) AND the matching
    // flag is raised, which rejects every mutating operation for that file's
    // entities and turns its PersistAsync write leg into a no-op.
    // folders.config and trends.config fail independently: a trends load
    // failure must not block a valid-empty folders room (and vice versa).
    // Reads keep serving the empty snapshots -- only disk writes (and the
    // folder edits that would write the folders file) are refused. Fix or
    // remove the file and restart to recover.
    private bool _foldersLoadFailed;
    private bool _trendsLoadFailed;

    public VisualConfigurationProvider(
        IConfiguration configuration,
        ILogger<VisualConfigurationProvider> logger,
        SourceConfigService? sourceConfig = null,
        MigrationRunnerSet? migrationRunners = null,
        SourceMetricsTracker? metrics = null)
    {
        _logger = logger;
        _sourceConfig = sourceConfig;
        _migrationRunners = migrationRunners;
        _metrics = metrics;
        // OPTIMIZATION: Parity with EditableConfigService (v5.2.33) — serve
        // from Selravo.Config's ./Config, anchored to the repo root via
        // SelravoPathResolver so every Selravo host agrees on where the
        // room's folders/trends documents live.
        _configPath = SelravoPathResolver.Resolve(configuration.GetValue<string>("Config"), "Explorer", "Config");
        _lock = new SemaphoreSlim(1, 1);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Migration 7.4 M1: the context now carries the sources document's
        // full identity map (name -> id AND id -> type) instead of a flat
        // name -> id projection. Null when the source config service is
        // unavailable -- the empty context is used instead.
        var migrationContext = await BuildMigrationContextAsync(cancellationToken) ?? InMemoryMigrationContext.Empty;

        _loadOptions = new JsonSerializerOptions(JsonSerializerOptions.Default)
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        // OPTIMIZATION: Fail-soft — a corrupt config file must not abort startup
        // (the load methods also skip individually-bad entries). On failure the
        // matching _load failed-flag is raised -- this room's disk writes are
        // refused for the rest of the process lifetime (migration-6.7 M2).
        try
        {
            LoadFolders(migrationContext);
        }
        catch (Exception ex)
        {
            _foldersLoadFailed = true;
            _logger.LogError(ex, "Failed to load folders.config; holding empty state. Folder edits are refused and the file will NOT be overwritten. Fix or remove it and restart Explorer.");
        }

        try
        {
            LoadVisuals(migrationContext);
        }
        catch (Exception ex)
        {
            _trendsLoadFailed = true;
            _logger.LogError(ex, "Failed to load trends.config; holding empty state. Visual edits are refused and the file will NOT be overwritten. Fix or remove it and restart Explorer.");
        }

        RebuildSnapshots();

        _logger.LogInformation("VisualConfigurationProvider started: {FolderCount} folders, {VisualCount} visuals",
            _folders.Count, _visualConfigs.Count);
    }

    private async Task<IMigrationContext?> BuildMigrationContextAsync(CancellationToken ct)
    {
        if (_sourceConfig == null) return null;

        await _sourceConfig.InitializeAsync(ct);
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var typeDict = new Dictionary<string, string>();
        foreach (var view in _sourceConfig.GetSourceRecords())
        {
            dict[view.Name] = view.Id;
            typeDict[view.Id] = view.Type;
        }
        return new InMemoryMigrationContext(dict, typeDict);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// OPTIMIZATION: Lock-free read of the snapshot published by the last write.
    /// </summary>
    public IReadOnlyList<Folder> GetFolders() => _foldersSnapshot;

    /// <summary>
    /// OPTIMIZATION: Lock-free read of the snapshot published by the last write.
    /// </summary>
    public IReadOnlyList<InformationNode> GetInformationNodes() => _informationNodesSnapshot;

    /// <summary>
    /// OPTIMIZATION: Lock-free read of the count published by the last write.
    /// </summary>
    public int GetVisualCount() => _visualCountSnapshot;

    public async Task<Folder?> GetFolderAsync(string id, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            return _folders.TryGetValue(id, out var folder) ? folder : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IVisual?> GetVisualAsync(string id, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            return _visualConfigs.TryGetValue(id, out var visual) ? visual : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<Result<Folder>> AddFolderAsync(string path, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // migration-6.7 M2: a failed folders.config load holds empty state;
            // writing here would permanently overwrite the user's real folders.
            if (_foldersLoadFailed)
                return Result.Failure<Folder>(Unread("Folder", "folders.config"));

            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (segments.Length == 0)
                return Result.Failure<Folder>(Core.Domain.Abstractions.Error.EntityInvalidData("Folder", "", "Path must not be empty"));

            string? parentId = null;
            Folder? leaf = null;

            var invalidSegment = segments.FirstOrDefault(s => !IsValidSegment(s));
            if (invalidSegment is not null)
                return Result.Failure<Folder>(Core.Domain.Abstractions.Error.EntityInvalidData("Folder", invalidSegment, "Folder name contains invalid characters"));

            foreach (var segment in segments)
            {
                // Reject characters that would corrupt the path separator or
                // introduce ambiguity in route parameters — mirrors the
                // name check in UpdateFolderAsync so the two mutation
                // paths agree on what a valid folder name is.
                if (!IsValidSegment(segment))
                    return Result.Failure<Folder>(Core.Domain.Abstractions.Error.EntityInvalidData("Folder", segment, "Folder name contains invalid characters"));

                var existing = _folders.Values.FirstOrDefault(f =>
                    f.ParentId == parentId && f.Name.Equals(segment, StringComparison.OrdinalIgnoreCase));

                if (existing is not null)
                {
                    parentId = existing.Id;
                    leaf = existing;
                }
                else
                {
                    var newId = SourcesProjection.MintUniqueId(_folders.Keys, FolderId.New);
                    var folder = new Folder(newId, parentId, segment);
                    _folders[folder.Id] = folder;
                    parentId = folder.Id;
                    leaf = folder;
                }
            }

            await PersistAsync();
            RebuildSnapshots();
            return Result.Success(leaf!);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<Result<Folder>> UpdateFolderAsync(string id, string name, string? parentId, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // migration-6.7 M2: a failed folders.config load holds empty state;
            // writing here would permanently overwrite the user's real folders.
            if (_foldersLoadFailed)
                return Result.Failure<Folder>(Unread("Folder", "folders.config"));

            if (!_folders.TryGetValue(id, out _))
                return Result.Failure<Folder>(Core.Domain.Abstractions.Error.EntityNotFound("Folder", id));

            if (!IsValidSegment(name))
                return Result.Failure<Folder>(Core.Domain.Abstractions.Error.EntityInvalidData("Folder", name, "Folder name contains invalid characters"));

            if (parentId is not null && !_folders.ContainsKey(parentId))
                return Result.Failure<Folder>(Core.Domain.Abstractions.Error.EntityInvalidData("Folder", id, "Parent folder not found"));

            if (parentId == id)
                return Result.Failure<Folder>(Core.Domain.Abstractions.Error.EntityInvalidData("Folder", id, "A folder cannot be its own parent"));

            // Moving a folder into one of its own descendants would create a cycle —
            // the tree walk would loop forever and the folder would become unreachable.
            if (parentId is not null && IsDescendant(parentId, id))
                return Result.Failure<Folder>(Core.Domain.Abstractions.Error.EntityInvalidData("Folder", id, "Cannot move a folder into one of its own descendants"));

            var duplicate = _folders.Values.Any(f =>
                f.Id != id && f.ParentId == parentId && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (duplicate)
                return Result.Failure<Folder>(Core.Domain.Abstractions.Error.EntityAlreadyExists("Folder", name));

            var updated = new Folder(id, parentId, name);
            _folders[id] = updated;

            await PersistAsync();
            RebuildSnapshots();
            return Result.Success(updated);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<Result> DeleteFolderAsync(string id, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // migration-6.7 M2: writing here would permanently overwrite the
            // user's real folders.
            if (_foldersLoadFailed)
                return Result.Failure(Unread("Folder", "folders.config"));

            // Refuse to delete while trends.config holds the truth empty
            // (same guard as Add/Update/DeleteVisualAsync, applied to this
            // trends-file mutation): the child count below would be computed
            // against an empty visual map and miss every real visualisation
            // still living in the unread file.
            if (_trendsLoadFailed)
                return Result.Failure(Unread("Folder", "trends.config"));

            if (!_folders.ContainsKey(id))
                return Result.Failure(Core.Domain.Abstractions.Error.EntityNotFound("Folder", id));

            var hasChildren = _folders.Values.Any(f => f.ParentId == id) ||
                              _visualConfigs.Values.Any(v => v.FolderId == id);
            if (hasChildren)
                return Result.Failure(new Core.Domain.Abstractions.Error(
					"Error.FolderHasChildren", 
					"Folder has children. Delete or move children first.", 
					Core.Domain.Abstractions.ErrorType.Conflict));

            _folders.Remove(id);

            await PersistAsync();
            RebuildSnapshots();
            return Result.Success();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<Result<string>> AddVisualAsync(IVisual visual, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // migration-6.7 M2: writing here would permanently overwrite the
            // user's real trends.config.
            if (_trendsLoadFailed)
                return Result.Failure<string>(Unread("Visual", "trends.config"));

            if (visual.FolderId is not null && !_folders.ContainsKey(visual.FolderId))
                return Result.Failure<string>(Core.Domain.Abstractions.Error.EntityInvalidData("Visual", "", "folderId references a folder that does not exist"));

            if (IsDuplicateVisual(null, visual.VisualType, visual.Name, visual.FolderId))
                return Result.Failure<string>(Core.Domain.Abstractions.Error.EntityAlreadyExists("Visual", visual.Name ?? ""));

            var id = SourcesProjection.MintUniqueId(_visualConfigs.Keys, VisualId.New);
            _visualConfigs[id] = visual;

            await PersistAsync();
            RebuildSnapshots();
            return Result.Success(id);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<Result<string>> UpdateVisualAsync(string id, IVisual visual, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // migration-6.7 M2: writing here would permanently overwrite the
            // user's real trends.config.
            if (_trendsLoadFailed)
                return Result.Failure<string>(Unread("Visual", "trends.config"));

            if (!_visualConfigs.ContainsKey(id))
                return Result.Failure<string>(Core.Domain.Abstractions.Error.EntityNotFound("Visual", id));

            if (visual.FolderId is not null && !_folders.ContainsKey(visual.FolderId))
                return Result.Failure<string>(Core.Domain.Abstractions.Error.EntityInvalidData("Visual", "", "folderId references a folder that does not exist"));

            if (IsDuplicateVisual(id, visual.VisualType, visual.Name, visual.FolderId))
                return Result.Failure<string>(Core.Domain.Abstractions.Error.EntityAlreadyExists("Visual", visual.Name ?? ""));

            _visualConfigs[id] = visual;

            await PersistAsync();
            RebuildSnapshots();
            return Result.Success(id);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns the ids of every visual whose trend config references the
    /// given source id. Used by the source-config view to refuse deletion of
    /// a source that is still referenced by visuals.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetReferencingVisualIdsAsync(string sourceId, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var result = new List<string>();
            foreach (var (id, v) in _visualConfigs)
            {
                if (v is not TrendVisual trend) continue;
                if (VisualReferencesSource(trend, sourceId)) result.Add(id);
            }
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static bool VisualReferencesSource(TrendVisual trend, string sourceId)
    {
        if (trend.Context?.Items?.Values.Any(item =>
                string.Equals(item.Reference?.Id, sourceId, StringComparison.OrdinalIgnoreCase)) == true)
            return true;
        var bands = trend.Bands;
        if (bands is null) return false;
        return bands.Values.Any(band =>
        {
            var items = band.Items;
            if (items is null) return false;
            return items.Values.Any(item =>
            {
                var refId = item.Reference?.Id;
                return refId is not null && string.Equals(refId, sourceId, StringComparison.OrdinalIgnoreCase);
            });
        });
    }

    public async Task<Result> DeleteVisualAsync(string id, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // migration-6.7 M2: writing here would permanently overwrite the
            // user's real trends.config.
            if (_trendsLoadFailed)
                return Result.Failure(Unread("Visual", "trends.config"));

            if (!_visualConfigs.ContainsKey(id))
                return Result.Failure(Core.Domain.Abstractions.Error.EntityNotFound("Visual", id));

            _visualConfigs.Remove(id);

            await PersistAsync();
            RebuildSnapshots();
            return Result.Success();
        }
        finally
        {
            _lock.Release();
        }
    }

    private bool IsDescendant(string candidateId, string ancestorId)
    {
        var currentId = candidateId;
        while (_folders.TryGetValue(currentId, out var folder))
        {
            if (folder.ParentId == ancestorId)
                return true;

            if (folder.ParentId is null)
                return false;

            currentId = folder.ParentId;
        }

        return false;
    }

    private static bool IsValidSegment(string segment)
        => !string.IsNullOrWhiteSpace(segment)
           && segment.All(c => !char.IsControl(c) && c != '/' && c != '\\' && c != '.');

    private bool IsDuplicateVisual(string? excludeId, string type, string? name, string? folderId)
        => _visualConfigs.Any(kv =>
            kv.Key != excludeId &&
            kv.Value.VisualType == type &&
            kv.Value.Name == name &&
            kv.Value.FolderId == folderId);

    /// <summary>
    /// migration-6.7 M2: the fixed explanation for mutations refused because
    /// the named config document exists but was skipped at startup, and no
    /// migration truth backs this room's emptiness — this host would otherwise
    /// overwrite the file. Reads keep serving the empty snapshots; restart with
    /// the file fixed or removed.
    /// </summary>
    private static Core.Domain.Abstractions.Error Unread(string entity, string configFile)
        => Core.Domain.Abstractions.Error.EntityInvalidOperation(entity,
            $"{configFile} could not be read at startup, so this host is holding empty state for it and " +
            $"will not overwrite the file. Fix or remove {configFile} and restart Explorer.");

    /// <summary>
    /// v8.4 (F-045): integrity-safe disk write. The folders and trends
    /// sections of each config document are rebuilt from the in-memory
    /// model; the `schemas` section is carried over verbatim. Visuals
    /// serialise on the Web options by their runtime type.
    /// </summary>
    // v5.8.8: no async disk I/O -> no async, per layer discipline.
    private Task PersistAsync()
    {
        var folderNodes = new JsonObject();
        foreach (var f in _folders.Values)
            folderNodes[f.Id] = new JsonObject { ["parentId"] = f.ParentId, ["name"] = f.Name };

        var foldersDoc = new JsonObject
        {
            ["version"] = ReleaseVersion.StampFor(_foldersVersionOnDisk).ToJson(),
            ["folders"] = folderNodes
        };

        var trendsDoc = new JsonObject
        {
            ["version"] = ReleaseVersion.StampFor(_trendsVersionOnDisk).ToJson(),
            ["schemas"] = _trendSchemas.DeepClone(),
            ["trends"] = new JsonObject(_visualConfigs.Select(kv =>
                new KeyValuePair<string, JsonNode?>(kv.Key, SerializeVisual(kv.Value))))
        };

        // migration-6.7 M2: a room whose load failed holds empty state and
        // must not write it back -- that overwrite is exactly the data-loss
        // hole this guard closes. Its other file's legs still run.
        if (!_foldersLoadFailed)
            WriteFileAtomic(Path.Combine(_configPath, "folders.config"), foldersDoc.ToJsonString(ConfigurationJson.WriteOptions));

        if (!_trendsLoadFailed)
            WriteFileAtomic(Path.Combine(_configPath, "trends.config"), trendsDoc.ToJsonString(ConfigurationJson.WriteOptions));

        return Task.CompletedTask;
    }

    private static JsonNode? SerializeVisual(IVisual visual)
        => System.Text.Json.JsonSerializer.SerializeToNode(visual, visual.GetType(), JsonSerializerOptions.Web);

    private void WriteFileAtomic(string path, string content)
    {
        ConfigFileWriter.WriteAtomic(path, content, onContention: ex =>
            {
                _logger.LogWarning(ex, "{File} write contended; retrying.", Path.GetFileName(path));
            });
    }

    private void LoadFolders(IMigrationContext migrationContext)
    {
        var foldersPath = Path.Combine(_configPath, "folders.config");
        if (!File.Exists(foldersPath)) return;

        var raw = File.ReadAllText(foldersPath);
        var doc = JsonNode.Parse(raw, documentOptions: ConfigurationJson.ReadOptions)!.AsObject();

        // v5.7.3: bare policy, no suppression (clean log for a clean file).
        // v5.8.9: read-fails propagate (the runner ran on code this binary
        // can't vouch for). The whole step throttles: unchanged content is
        // neither serialised (via DocumentMigrator) nor written nor backed up.
        var runner = _migrationRunners?.For("folders.config");
        if (runner is not null)
        {
            var before = (JsonObject)doc.DeepClone();
            var migrated = runner.Run(doc, migrationContext);
            var result = DocumentMigrator.Render(raw, before, migrated);
            if (result.Moved)
            {
                ConfigFileWriter.WriteWithBackup(foldersPath, result.Json, result.VersionBefore);
                _logger.LogInformation("Migrated folders.config from v{From} on load; backup written to {Backup}",
                    result.VersionBefore, ConfigFileWriter.BackupPathFor(foldersPath, result.VersionBefore));
            }

            doc = migrated;
        }

        // migration-6.7 M2: record the read (or just-migrated) version as this
        // file's disk baseline so PersistAsync stamps the migrated document
        // instead of writing it back headerless. Tracked separately from the
        // trends document -- the two files migrate independently.
        _foldersVersionOnDisk = VersionHeader.ReadDocumentVersion(doc);

        // OPTIMIZATION: StringComparer.Ordinal — folder ids are compared
        // case-sensitively.
        _folders = new Dictionary<string, Folder>(StringComparer.Ordinal);

        var foldersNode = doc["folders"] as JsonObject;
        if (foldersNode is null) return;

        foreach (var kv in foldersNode)
        {
            if (kv.Value is not JsonObject f) continue;
            var name = f["name"]?.GetValue<string>();
            if (name is null) continue;
            var parentId = f["parentId"]?.GetValue<string>();
            _folders[kv.Key] = new Folder(kv.Key, parentId, name);
        }
    }

    private void LoadVisuals(IMigrationContext migrationContext)
    {
        var trendsPath = Path.Combine(_configPath, "trends.config");
        if (!File.Exists(trendsPath)) return;

        var raw = File.ReadAllText(trendsPath);
        var parsed = JsonNode.Parse(raw, documentOptions: ConfigurationJson.ReadOptions)!;

        JsonObject doc;
        if (parsed is not JsonArray rootArray)
        {
            doc = parsed.AsObject();
        }
        else
        {
            doc = new JsonObject();
            doc["trends"] = rootArray;
        }

        // v5.7.3: bare policy — trends.config was always v2 and always
        // migrated, so the v1->v2 suppression (v5.7.2) is gone with it.
        // v5.8.9: twin of the folders.config hardening above (read-fails
        // propagate; content-gated writes).
        var runner = _migrationRunners?.For("trends.config");
        if (runner is not null)
        {
            // Migrated on the full document, including a bare array wrapped
            // in a trends envelope above.
            var before = (JsonObject)doc.DeepClone();
            var migrated = runner.Run(doc, migrationContext);
            var result = DocumentMigrator.Render(raw, before, migrated);
            if (result.Moved)
            {
                ConfigFileWriter.WriteWithBackup(trendsPath, result.Json, result.VersionBefore);
                _logger.LogInformation("Migrated trends.config from v{From} on load; backup written to {Backup}",
                    result.VersionBefore, ConfigFileWriter.BackupPathFor(trendsPath, result.VersionBefore));
            }

            doc = migrated;
        }

        var trendsNode = doc["trends"]?.AsObject() ?? new JsonObject();

        var loadOptions = _loadOptions ?? JsonSerializerOptions.Web;
        var visuals = new Dictionary<string, IVisual>(StringComparer.Ordinal);
        foreach (var kv in trendsNode)
        {
            try
            {
                var visual = System.Text.Json.JsonSerializer.Deserialize<TrendVisual>(kv.Value!.ToJsonString(), loadOptions)
                    ?? throw new InvalidOperationException($"Visual '{kv.Key}' deserialised as null.");
                visuals[kv.Key] = visual;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Skipping visual {Id}: failed to deserialise from trends.config", kv.Key);
            }
        }
        _visualConfigs = visuals;

        // v8.4 (F-045): the schemas section is no longer merged into the
        // visual model (it's a design-time form calibration, not a
        // visual); it's held verbatim and written back untouched. A
        // document without it simply has no calibration yet.
        _trendSchemas = doc["schemas"]?.DeepClone()?.AsObject() ?? new JsonObject();

        // migration-6.7 M2: same per-file disk baseline as folders, so the
        // write leg round-trips the on-disk version.
        _trendsVersionOnDisk = VersionHeader.ReadDocumentVersion(doc);
    }

    /// <summary>
    /// OPTIMIZATION: Rebuilds the immutable read views after every write, so
    /// the hot-path getters are lock-free. Called once per mutation, at the
    /// end of the critical section.
    /// </summary>
    private void RebuildSnapshots()
    {
        _foldersSnapshot = _folders.Values.ToList().AsReadOnly();
        _informationNodesSnapshot = BuildInformationNodes().AsReadOnly();
        _visualCountSnapshot = _visualConfigs.Count;
        _metrics?.PublishTagsInTrends(CountTagsBySource(_visualConfigs.Values));
    }

    /// <summary>
    /// Counts distinct references per source id across the given visuals.
    /// Band items and context items are collected into one set of
    /// references, so equal references are counted once. Pure, so it can be
    /// tested in isolation from file and JSON plumbing.
    /// </summary>
    internal static IReadOnlyDictionary<string, int> CountTagsBySource(IEnumerable<IVisual> visuals)
    {
        var distinct = new HashSet<ItemReference>();
        foreach (var visual in visuals)
        {
            if (visual is not TrendVisual trend) continue;

            foreach (var band in trend.Bands?.Values ?? [])
                foreach (var item in band.Items?.Values ?? [])
                    if (item.Reference is not null) distinct.Add(item.Reference);

            foreach (var item in trend.Context?.Items?.Values ?? [])
                if (item.Reference is not null) distinct.Add(item.Reference);
        }

        return distinct
            .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
    }

    private List<InformationNode> BuildInformationNodes()
    {
        return BuildChildren(null);
    }

    private List<InformationNode> BuildChildren(string? parentId)
    {
        var nodes = new List<InformationNode>();
        foreach (var folder in _folders.Values.Where(f => f.ParentId == parentId).OrderBy(f => f.Name))
        {
            var children = BuildChildren(folder.Id);
            foreach (var kv in _visualConfigs.Where(kv => kv.Value.FolderId == folder.Id))
            {
                var (id, v) = kv;
                var vType = v.VisualType;
                var name = v.Name ?? $"Visual {id}";
                children.Add(new InformationNode(id, name, vType, $"/visuals/{id}", []));
            }
            nodes.Add(new InformationNode(folder.Id, folder.Name, "Folder", null, children));
        }

        if (parentId is null)
        {
            foreach (var kv in _visualConfigs.Where(kv => kv.Value.FolderId is null))
            {
                var (id, v) = kv;
                var vType = v.VisualType;
                var name = v.Name ?? $"Visual {id}";
                nodes.Add(new InformationNode(id, name, vType, $"/visuals/{id}", []));
            }
        }

        return nodes;
    }
}
