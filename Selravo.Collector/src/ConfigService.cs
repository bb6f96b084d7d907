using System.Buffers;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Selravo.Collector.Application.Config;
using Selravo.Collector.Configuration;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Auth;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Client;

namespace Selravo.Collector;

/// <summary>
/// Collector-side loader for the JSON-file configuration model.
/// Reads <c>collectors.config</c> and <c>historians.config</c> and exposes them as sections on a
/// <see cref="Microsoft.Extensions.Configuration.IConfigurationRoot"/>.
/// </summary>
public sealed class ConfigService : IDisposable
{
    private const string Component = "ConfigService";
    private const string CollectorsConfigFile = "collectors.config";
    private const string HistoriansConfigFile = "historians.config";
    private const string SettingsCompatKey = "settings.config";

    private readonly ILogger<ConfigService> _logger;
    private readonly IConfiguration _configuration;
    private readonly MediatR.IMediator _mediator;
    private readonly IDisposable _configurationReload;
    private readonly string _configPath;
    private readonly string _dataPath;
    private readonly Func<string, SemVer> _currentSchemaVersion;

    // Set for the duration of a deliberate atomic write — the reload handler stands down during it,
    // otherwise our own save fires the reload.
    private volatile bool _selfSaving;

    // When our last deliberate write began. A file provider reloads a file ReloadDelay after it changes,
    // so a reload raised sooner may hold a read from before that write.
    private long _ownWriteTicks;
    private static readonly TimeSpan ReloadDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>The document's schema version, for re-stamping a rewritten file; <c>0.0.0</c> if missing or corrupt.</summary>
    private static SemVer DocumentVersionOnDisk(string path)
    {
        try
        {
            var root = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path), null, ConfigurationJson.ReadOptions) as JsonObject
                : null;
            return root is null ? SemVer.Zero : VersionHeader.ReadDocumentVersion(root);
        }
        catch (System.Text.Json.JsonException)
        {
            return SemVer.Zero;
        }
    }

    public string CertificatesPath { get; }

    public event EventHandler? ConfigChanged;

    /// <summary>Fires <see cref="ConfigChanged"/> and publishes <see cref="ConfigChangedNotification"/>.</summary>
    private Task RaiseConfigChangedAsync()
    {
        ConfigChanged?.Invoke(this, EventArgs.Empty);
        return _mediator.Publish(new ConfigChangedNotification());
    }

    /// <summary>Pauses/resumes this instance's host before a config mutation removes its entry (runtime wires this).</summary>
    public Func<string, CancellationToken, Task>? OnBeforeInstanceMutation { get; set; }

    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    /// <summary>All collector instances.</summary>
    public IReadOnlyList<CollectorInstanceConfig> Configs => Collectors;

    /// <summary>The single collector instance, or <c>null</c> if none configured. Collector deliberately has no per-instance startup path, so this picks the first instance.</summary>
    public CollectorInstanceConfig? Config => Collectors.Count > 0 ? Collectors[0] : null;

    public CollectorInstanceConfig? FindById(string id) => Collectors.FirstOrDefault(c => c.Id == id);

    /// <summary>Shared historian catalogue — referenced by collector instances via their <c>historians</c> link lists.</summary>
    public List<HistorianConfig> Historians { get; private set; } = new();

    public List<CollectorInstanceConfig> Collectors { get; private set; } = new();

    /// <param name="schemaChains">Every plugin's schema chain, injected by the host. Collector deliberately doesn't
    /// resolve the plugins' assemblies itself, so the chains arrive already built. Optional only to keep the service
    /// constructible outside the host (tests): a <c>null</c> chain leaves the watermark at the frozen seed, so
    /// a release that moved the plugins' shapes will say so on startup.</param>
    public ConfigService(ILogger<ConfigService> logger,
        IConfiguration configuration,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment,
        MediatR.IMediator mediator,
        IEnumerable<IPluginSchemaMigrations>? schemaChains = null)
    {
        _logger = logger;
        _configuration = configuration;
        _mediator = mediator;
        _currentSchemaVersion = Configuration.CollectorsConfigSchemas.Axis.CurrentVersionResolver(
            schemaChains ?? Array.Empty<IPluginSchemaMigrations>());

        _configPath = SelravoPathResolver.Resolve(_configuration.GetValue<string>("Config"), "Collector", "Config");
        _dataPath = SelravoPathResolver.Resolve(_configuration.GetValue<string>("Data"), "Collector", "Data");
        CertificatesPath = SelravoPathResolver.Resolve(_configuration.GetValue<string>("Certificates"), "Collector", "Certificates");
        _configurationReload = ChangeToken.OnChange(() => _configuration.GetReloadToken(),
            async () => await OnConfigurationChangedAsync());

        // Initial load
        _ = OnConfigurationChangedAsync();
    }

    private async Task OnConfigurationChangedAsync()
    {
        if (_selfSaving) return;
        // A read from before our last write would put back what that write changed; the write's own
        // reload follows, and what our own writes changed is already in memory.
        if (DateTime.UtcNow.Ticks - Interlocked.Read(ref _ownWriteTicks) < ReloadDelay.Ticks) return;
        if (!await _reloadGate.WaitAsync(0)) return; // a reload or an edit is already in flight — coalesce

        try
        {
            // Read the live configuration graph (IConfiguration) directly.
            Historians = _configuration.GetSection("historians").GetChildren()
                .Select(s => new HistorianConfig
                {
                    Id = s.Key,
                    Name = s.GetValue<string>("name") ?? s.Key,
                    Description = s.GetValue<string>("description"),
                    Host = s.GetValue<string>("config:host"),
                    Port = s.GetValue<uint?>("config:port"),
                    UseTls = s.GetValue<bool?>("config:useTls"),
                    Auth = new AuthConfig
                    {
                        Mode = StoredConnectionAuthMode.Read(ConfigurationText.Of(s, "config:auth:mode"), HistoriansConfigFile, $"historians:{s.Key}:config:auth", _logger, () =>
                            ConfigurationFileText.ValueAt(Path.Combine(_configPath, HistoriansConfigFile), s.Path + ":config:auth:mode")),
                        IdP = new IdPConfig
                        {
                            Host = s.GetValue<string>("config:auth:idP:host"),
                            Port = s.GetValue<uint?>("config:auth:idP:port"),
                            UseTls = s.GetValue<bool?>("config:auth:idP:useTls"),
                        },
                        ClientId = s.GetValue<string>("config:auth:clientId"),
                        ClientSecret = s.GetValue<string>("config:auth:clientSecret"),
                    },
                })
                .Where(h => !string.IsNullOrWhiteSpace(h.Id)).ToList();

            // Parse multi-instance entries into typed CollectorInstanceConfig POCOs.
            Collectors = _configuration.GetSection("collectors")
                .GetChildren()
                .Select(s => BuildInstance(s))
                .ToList();

            _logger.LogInformation("{Component} loaded {HistorianCount} historian(s), {CollectorCount} collector(s)", Component,
                Historians.Count, Collectors.Count);
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "{Component} configuration could not be loaded: {Exception}", Component, ex.Message);
            return;
        }
        finally
        {
            _reloadGate.Release();
        }

        await RaiseConfigChangedAsync();
    }

    /// <summary>
    /// Holds the reload gate over one edit: an edit changes the rows in memory before its save writes them,
    /// and a reload landing in between (its snapshot read before the write) would put the old rows back for
    /// the next edit to save. Such a reload stands down; the edit's own write brings the next one.
    /// </summary>
    private async Task<IDisposable> EditScopeAsync(CancellationToken ct)
    {
        await _reloadGate.WaitAsync(ct);
        return new GateRelease(_reloadGate);
    }

    /// <summary>
    /// Writes one of our config files and reads the configuration again at once, so an instance started
    /// right after the write binds the settings it holds rather than waiting for the file watcher.
    /// </summary>
    private void WriteOwnConfigFile(string path, string json)
    {
        Interlocked.Exchange(ref _ownWriteTicks, DateTime.UtcNow.Ticks);
        ConfigFileWriter.WriteAtomic(path, json);
        (_configuration as IConfigurationRoot)?.Reload();
    }

    private sealed class GateRelease(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => gate.Release();
    }

    public void Dispose()
    {
        _configurationReload.Dispose();
        _reloadGate.Dispose();
        _saveLock.Dispose();
    }

    /// <summary>
    /// Resolves a collector instance's linked historians: catalogue lookup (<see cref="HistorianLink.Id"/> →
    /// <see cref="Historians"/>) and deduplication keyed by the historian's catalogue ID — two links to the same
    /// historian land under one entry, and the first link (with its dataset) wins. A link whose ID is absent from
    /// the catalogue is skipped with a warning.
    /// </summary>
    public Dictionary<string, ResolvedHistorian> ResolveHistorians(CollectorInstanceConfig config)
    {
        var result = new Dictionary<string, ResolvedHistorian>(StringComparer.Ordinal);
        if (config.Historians is not { Count: > 0 })
        {
            return result;
        }

        foreach (var link in config.Historians)
        {
            var historian = Historians.FirstOrDefault(x => x.Id == link.Id);
            if (historian is null)
            {
                _logger.LogWarning("{Component} collector '{CollectorId}' references unknown historian ID '{HistorianId}'",
                    Component, config.Id, link.Id);
                continue;
            }
            if (result.ContainsKey(historian.Id))
            {
                _logger.LogWarning("{Component} collector '{CollectorId}' links historian '{HistorianId}' more than once — ignoring the repeat",
                    Component, config.Id, link.Id);
                continue;
            }

            result[historian.Id] = new ResolvedHistorian(
                new ClientConfig
                {
                    Host = historian.Host,
                    Port = historian.Port,
                    UseTls = historian.UseTls,
                    Auth = historian.Auth,
                },
                link.Dataset,
                historian.Id,
                historian.Name,
                HostIdentity);
        }

        return result;
    }

    /// <summary>This collector's identity, read from the live configuration at handshake time (so an edit takes effect without a restart).</summary>
    public PulseHostIdentity HostIdentity() => HistorianLinkAuth.HostIdentity(_configuration);

    private static JsonObject? FindCollectorEntry(JsonObject root, string id)
        => (root["collectors"] as JsonObject)?[id] as JsonObject;

    private static CollectorInstanceConfig BuildInstance(IConfigurationSection section) => new()
    {
        Id = section.Key,
        Name = section.GetValue<string>("name") ?? section.Key,
        Description = section.GetValue<string>("description"),
        Type = section.GetValue<string>("type"),
        Active = section.GetValue<bool>("enabled"),
        Settings = section.GetSection("config"),
        Historians = ReadHistorianLinks(section),
    };

    private static List<HistorianLink>? ReadHistorianLinks(IConfigurationSection section)
    {
        var links = section.GetSection("historians").GetChildren()
            .Select(link => new HistorianLink(link.GetValue<string>("id") ?? "", link.GetValue<string>("dataset")))
            .Where(link => !string.IsNullOrWhiteSpace(link.Id))
            .ToList();
        return links.Count > 0 ? links : null;
    }

    /// <summary>
    /// Checks a historian display name for use in add/rename. Returns null when acceptable, or a short error reason.
    /// Rejects empty, a ':' (reserved by the configuration system), and a case-insensitive duplicate (excluding the current id on rename).
    /// </summary>
    public string? ValidateHistorianName(string name, string? excludeCurrentId = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Historian name must not be empty.";
        if (name.Contains(':')) return "Historian name must not contain ':' (reserved by the configuration system).";
        if (Historians.Any(h => h.Id != excludeCurrentId &&
                                string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)))
            return $"A historian named '{name}' already exists.";
        return null;
    }

    /// <summary>
    /// Adds a new historian to the shared catalogue, persists historians.config, and raises ConfigChanged.
    /// The <paramref name="name"/> is a label only; the historian's ID is a fresh opaque value, independent of the name.
    /// </summary>
    public async Task<HistorianConfig> AddHistorianAsync(string name, CancellationToken ct = default)
    {
        using var _ = await EditScopeAsync(ct);
        string baseName = string.IsNullOrWhiteSpace(name) ? "Historian" : name;
        string id = HistorianId.MintUnique(Historians.Select(h => h.Id).ToHashSet(StringComparer.Ordinal), null);
        HistorianConfig historian = new() { Id = id, Name = baseName };
        Historians.Add(historian);
        _logger.LogInformation("{Component} added historian '{Name}'", Component, historian.Name);
        await SaveHistoriansConfigAsync(ct);
        await RaiseConfigChangedAsync();
        return historian;
    }

    /// <summary>Why persisting <paramref name="next"/> as the historian's connection auth would lose looser stored bytes, or <c>null</c> when it's safe to save.</summary>
    public string? HistorianAuthRefusal(string id, SecretUpdate secret, AuthConfig? next)
    {
        var stored = next is null ? null : Historians.FirstOrDefault(h => h.Id == id)?.Auth;
        if (stored is null) return null;
        return secret.RefuseForMovedIdentityProvider(
            next!.Mode, stored.ClientSecret,
            new IdentityProviderAddress(stored.IdP?.Host, stored.IdP?.Port is { } p ? (int)p : null, stored.IdP?.UseTls),
            new IdentityProviderAddress(next.IdP?.Host, next.IdP?.Port is { } pn ? (int)pn : null, next.IdP?.UseTls));
    }

    /// <summary>Updates the display name, optional description, historian connection address/TLS, and optional historian auth config of a historian. Raises ConfigChanged.</summary>
    public async Task<bool> UpdateHistorianAsync(string id, string name, string? description, string? host, uint? port, bool? useTls, AuthConfig? auth = null, CancellationToken ct = default)
    {
        using var _ = await EditScopeAsync(ct);
        HistorianConfig? historian = Historians.FirstOrDefault(h => h.Id == id);
        if (historian is null) return false;
        historian.Name = name;
        historian.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        historian.Host = host;
        historian.Port = port;
        historian.UseTls = useTls;
        if (auth is not null) historian.Auth = auth;
        _logger.LogInformation("{Component} updated historian '{Name}'", Component, name);
        await SaveHistoriansConfigAsync(ct);
        await RaiseConfigChangedAsync();
        return true;
    }

    /// <summary>
    /// Removes a historian from the shared catalogue, persists historians.config, and raises ConfigChanged.
    /// Any collector instance that links to this historian will find it unresolvable and skip it.
    /// </summary>
    public async Task<bool> RemoveHistorianAsync(string id, CancellationToken ct = default)
    {
        using var _ = await EditScopeAsync(ct);
        bool removed = Historians.RemoveAll(h => h.Id == id) > 0;
        if (!removed) return false;
        _logger.LogInformation("{Component} removed historian '{Id}'", Component, id);
        await SaveHistoriansConfigAsync(ct);
        await RaiseConfigChangedAsync();
        return true;
    }

    private async Task SaveHistoriansConfigAsync(CancellationToken ct = default)
    {
        string historiansFile = Path.Combine(_configPath, HistoriansConfigFile);
        await _saveLock.WaitAsync(ct);
        try
        {
            _selfSaving = true;
            JsonObject historiansSection = new();
            foreach (var h in Historians)
            {
                JsonObject entry = new()
                {
                    ["name"] = h.Name,
                };
                if (!string.IsNullOrWhiteSpace(h.Description))
                    entry["description"] = h.Description;
                entry["config"] = new JsonObject
                {
                    ["host"] = h.Host,
                    ["port"] = h.Port.HasValue ? JsonValue.Create(h.Port.Value) : null,
                    ["useTls"] = h.UseTls.HasValue ? JsonValue.Create(h.UseTls.Value) : null,
                    ["auth"] = new JsonObject
                    {
                        ["mode"] = ConfigurationFileText.ModeToWrite(h.Auth.Mode,
                            historiansFile, $"historians:{h.Id}:config:auth:mode"),
                        ["idP"] = new JsonObject
                        {
                            ["host"] = h.Auth.IdP.Host,
                            ["port"] = h.Auth.IdP.Port.HasValue ? JsonValue.Create(h.Auth.IdP.Port.Value) : null,
                            ["useTls"] = h.Auth.IdP.UseTls.HasValue ? JsonValue.Create(h.Auth.IdP.UseTls.Value) : null,
                        },
                        ["clientId"] = h.Auth.ClientId,
                        ["clientSecret"] = h.Auth.ClientSecret,
                    },
                };
                historiansSection[h.Id] = entry;
            }

            var root = new JsonObject { ["version"] = ReleaseVersion.StampFor(DocumentVersionOnDisk(historiansFile)).ToJson(), ["historians"] = historiansSection };
            WriteOwnConfigFile(historiansFile, root.ToJsonString(ConfigurationJson.WriteOptions));
        }
        catch (Exception ex)
        {
            _logger.LogCritical("{Component} could not save historians config: {Exception}", Component, ex.Message);
            throw;
        }
        finally
        {
            _selfSaving = false;
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Replaces the <c>historians</c> link list of a collector instance, persists collectors.config, and raises ConfigChanged.
    /// <paramref name="historians"/> = each link's catalogue <see cref="HistorianLink.Id"/> and optional dataset. Pass null or empty to clear all links.
    /// Returns false if the instance is not found.
    /// </summary>
    public async Task<bool> SetCollectorHistoriansAsync(string id, List<HistorianLink>? historians, CancellationToken ct = default)
    {
        using var _ = await EditScopeAsync(ct);
        CollectorInstanceConfig? instance = FindById(id);
        if (instance is null) return false;
        instance.Historians = historians;
        _logger.LogInformation("{Component} set historian links for '{Id}'", Component, id);
        await SaveCollectorsConfigAsync(ct);
        await RaiseConfigChangedAsync();
        return true;
    }

    /// <summary>
    /// Adds a new collector instance, persists collectors.config, and raises ConfigChanged.
    /// Returns the new instance record (or null if a non-blank name is already taken — see below). New instances
    /// start disabled. <paramref name="historians"/> links the instance to historians (see
    /// <see cref="SetCollectorHistoriansAsync"/>); pass null to leave empty.
    /// <paramref name="type"/> must be a non-blank plugin type — it's what binds the new instance's settings section
    /// and decides which plugin hosts it, and it's chosen once here and is immutable thereafter.
    /// <paramref name="name"/> is the optional short label: a supplied (non-blank) name is trimmed and must not
    /// already belong to another instance (case-insensitive) — nothing is created and the caller gets null
    /// otherwise; omitted, a unique "$Type-&lt;counter&gt;" default is minted. <paramref name="description"/> is the
    /// human-readable summary. The identifier itself is always minted fresh and immutable, independent of the label.
    /// </summary>
    public async Task<CollectorInstanceConfig?> AddCollectorAsync(string type, string? name = null, string? description = null, List<HistorianLink>? historians = null, CancellationToken ct = default)
    {
        using var _ = await EditScopeAsync(ct);
        if (string.IsNullOrWhiteSpace(type))
        {
            throw new ArgumentException("A plugin type is required. It is set when the instance is added and cannot be changed later.", nameof(type));
        }

        string instanceId = CollectorId.New();
        string baseType = type;
        var takenNames = Collectors.Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        string resolvedName;
        if (string.IsNullOrWhiteSpace(name))
        {
            int n = Collectors.Count(c => string.Equals(c.Type, type, StringComparison.Ordinal)) + 1;
            while (takenNames.Contains($"{baseType}-{n}")) n++;
            resolvedName = $"{baseType}-{n}";
        }
        else
        {
            resolvedName = name.Trim();
            if (takenNames.Contains(resolvedName))
            {
                _logger.LogWarning("{Component} refused to add a collector: the name '{Name}' is already taken", Component, resolvedName);
                return null;
            }
        }

        CollectorInstanceConfig newConfig = new()
        {
            Id = instanceId,
            Name = resolvedName,
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            Type = type,
            Active = false,
            Historians = historians,
        };
        Collectors.Add(newConfig);
        _logger.LogInformation("{Component} added collector '{Id}' (name='{Name}', type='{Type}')", Component, instanceId, resolvedName, type);
        await SaveCollectorsConfigAsync(ct);
        await RaiseConfigChangedAsync();
        return newConfig;
    }

    /// <summary>
    /// Changes an instance's label (<see cref="CollectorInstanceConfig.Name"/>) and persists collectors.config.
    /// Returns false if the instance isn't found, <paramref name="newName"/> is blank, or it's already taken by another instance (case-insensitive).
    /// The instance's on-disk folder is already keyed by <see cref="CollectorInstanceConfig.Id"/>, not the name, so no re-keying is needed here.
    /// </summary>
    public async Task<bool> RenameCollectorAsync(string id, string newName, CancellationToken ct = default)
    {
        using var _ = await EditScopeAsync(ct);
        if (string.IsNullOrWhiteSpace(newName)) return false;
        CollectorInstanceConfig? instance = FindById(id);
        if (instance is null) return false;
        if (string.Equals(instance.Name, newName, StringComparison.Ordinal)) return true;
        if (Collectors.Any(c =>
                c.Id != id && string.Equals(c.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        instance.Name = newName;
        _logger.LogInformation("{Component} renamed collector '{Id}' to '{NewName}'", Component, id, newName);
        await SaveCollectorsConfigAsync(ct);
        await RaiseConfigChangedAsync();
        return true;
    }

    public enum UpdateRecordOutcome
    {
        Ok,
        /// <summary>No instance with this id.</summary>
        NotFound,
        /// <summary>The name was blank.</summary>
        NameRequired,
        /// <summary>Another instance already has this name (case-insensitive).</summary>
        NameTaken,
        /// <summary>The submitted settings couldn't be parsed as JSON; nothing was saved.</summary>
        BadSettings,
    }

    /// <summary>
    /// Writes display name + description and, when <paramref name="settingsJson"/> is non-null, the settings
    /// section (same <c>{"Settings": {...}}</c> envelope as <see cref="SaveInstanceSettingsAsync"/> accepts) to collectors.config
    /// under one lock, then raises ConfigChanged once (and only once — <see cref="SaveInstanceSettingsAsync"/> is
    /// not called here, so its own notification does not duplicate).
    /// </summary>
    public async Task<UpdateRecordOutcome> UpdateCollectorRecordAsync(
        string id,
        string name,
        string? description,
        string? settingsJson = null,
        CancellationToken ct = default,
        IReadOnlySet<string>? secretKeys = null)
    {
        using var _ = await EditScopeAsync(ct);
        CollectorInstanceConfig? instance = FindById(id);
        if (instance is null) return UpdateRecordOutcome.NotFound;
        if (string.IsNullOrWhiteSpace(name)) return UpdateRecordOutcome.NameRequired;
        if (Collectors.Any(c => c.Id != id &&
                                string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            return UpdateRecordOutcome.NameTaken;

        // Validate the settings payload before mutating anything, so a bad file leaves instance/name/description untouched.
        (string InstanceId, JsonNode? Node, IReadOnlySet<string>? Redacted)? settingsEdit = null;
        if (settingsJson is not null)
        {
            JsonNode? root;
            try
            {
                root = JsonNode.Parse(settingsJson, null, ConfigurationJson.ReadOptions);
            }
            catch (System.Text.Json.JsonException ex)
            {
                _logger.LogWarning("{Component} refused settings for collector '{Id}': {Exception}", Component, id, ex.Message);
                return UpdateRecordOutcome.BadSettings;
            }

            // Same "unwrap a Settings/settings envelope" convention as SaveInstanceSettingsAsync.
            JsonNode? settingsNode = root?["Settings"] ?? root?["settings"] ?? root;
            settingsEdit = (id, settingsNode, secretKeys);
        }

        bool nameChanged = !string.Equals(instance.Name, name, StringComparison.Ordinal);

        instance.Name = name;
        instance.Description = string.IsNullOrWhiteSpace(description) ? null : description;

        if (nameChanged)
        {
            _logger.LogInformation("{Component} renamed collector '{Id}' to '{NewName}'", Component, id, name);
        }

        await SaveCollectorsConfigAsync(settingsEdit, ct);
        await RaiseConfigChangedAsync();
        return UpdateRecordOutcome.Ok;
    }

    /// <summary>
    /// Removes an instance's on-disk folder named by the immutable instance ID (one directory level under the
    /// collector's data dir). The instance's config entry is removed from collectors.config by the caller's
    /// save — this only removes the collector-owned storage, so it must be called after that save. Never throws.
    /// </summary>
    private void TryDeleteInstanceDataFolder(string id)
    {
        string folder = Path.Combine(_dataPath, id);
        if (!Directory.Exists(folder)) return;
        try
        {
            Directory.Delete(folder, recursive: true);
            _logger.LogInformation("{Component} deleted data folder '{Folder}'", Component, folder);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Component} could not delete data folder '{Folder}': {Exception}", Component, folder, ex.Message);
        }
    }

    /// <summary>
    /// Removes a collector instance, persists collectors.config, and raises ConfigChanged.
    /// Returns false if the instance ID was not found.
    /// </summary>
    public async Task<bool> RemoveCollectorAsync(string id, CancellationToken ct = default)
    {
        using var _ = await EditScopeAsync(ct);
        if (FindById(id) is null) return false;
        if (OnBeforeInstanceMutation is not null) await OnBeforeInstanceMutation(id, ct); // release the runtime first
        Collectors.RemoveAll(c => c.Id == id);
        _logger.LogInformation("{Component} removed collector '{Id}'", Component, id);
        await SaveCollectorsConfigAsync(ct);

        TryDeleteInstanceDataFolder(id);
        await RaiseConfigChangedAsync();
        return true;
    }

    /// <summary>
    /// Sets the Active flag on a collector instance, persists collectors.config, and raises
    /// ConfigChanged. Returns false if the instance ID was not found.
    /// </summary>
    public async Task<bool> SetCollectorActiveAsync(string id, bool active, CancellationToken ct = default)
    {
        using var _ = await EditScopeAsync(ct);
        CollectorInstanceConfig? instance = FindById(id);
        if (instance is null) return false;
        instance.Active = active;

        // Only touch the instance's enabled flag on disk — never rebuild its whole section from the bound
        // CollectorInstanceConfig. That envelope has no knowledge of pass-through config keys (e.g. source/target),
        // and would silently delete them on save.
        string collectorsFile = Path.Combine(_configPath, CollectorsConfigFile);
        if (!File.Exists(collectorsFile))
        {
            return false;
        }

        bool saved = false;
        await _saveLock.WaitAsync(ct);
        try
        {
            _selfSaving = true;
            string text = await File.ReadAllTextAsync(collectorsFile, ct);
            if (JsonNode.Parse(text, null, ConfigurationJson.ReadOptions) is not JsonObject root)
            {
                root = new JsonObject();
            }

            JsonObject? entry = FindCollectorEntry(root, id);
            if (entry is not null)
            {
                entry["enabled"] = active;
                WriteOwnConfigFile(collectorsFile, root.ToJsonString(ConfigurationJson.WriteOptions));
                _logger.LogInformation("{Component} set collector '{Id}' active={Active}", Component, id, active);
                saved = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} could not set active for '{Id}': {Exception}", Component, id, ex.Message);
        }
        finally
        {
            _selfSaving = false;
            _saveLock.Release();
        }

        if (saved)
        {
            await RaiseConfigChangedAsync();
        }

        return saved;
    }

    public async Task<string?> GetConfigAsJsonAsync(string configFile, CancellationToken cancellationToken = default)
    {
        if (configFile == SettingsCompatKey)
        {
            var firstId = Collectors.FirstOrDefault()?.Id;
            return firstId is null ? null : await GetInstanceSettingsAsJsonAsync(firstId, cancellationToken);
        }

        string configFilePath = Path.Combine(_configPath, configFile);
        if (!File.Exists(configFilePath)) return null;
        return await File.ReadAllTextAsync(configFilePath, cancellationToken);
    }

    /// <summary>
    /// Reads just <c>collectors:&lt;id&gt;:config</c> from collectors.config and returns it
    /// wrapped in the <c>{"Settings": {...}}</c> envelope the settings editor expects, or <c>null</c>
    /// if the file is missing or unreadable.
    /// </summary>
    public async Task<string?> GetInstanceSettingsAsJsonAsync(string instanceId, CancellationToken ct = default, IReadOnlySet<string>? redactSecretKeys = null)
    {
        string collectorsFile = Path.Combine(_configPath, CollectorsConfigFile);
        if (!File.Exists(collectorsFile))
        {
            return null;
        }

        try
        {
            string text = await File.ReadAllTextAsync(collectorsFile, ct);
            JsonObject rootBefore = JsonNode.Parse(text, null, ConfigurationJson.ReadOptions) as JsonObject ?? new JsonObject();
            JsonObject? entry = FindCollectorEntry(rootBefore, instanceId);
            JsonNode? settingsNode = entry?["config"]?.DeepClone();

            // The settings editor reads via this method, then posts the whole object back. The secure state of a stored
            // secret must not cross that round trip as the plaintext it decrypts to, so blank the keys the caller routes
            // to the secret store.
            if (redactSecretKeys is not null)
                SecretFields.Redact(settingsNode, redactSecretKeys);

            var root = new JsonObject { ["Settings"] = settingsNode };
            return root.ToJsonString(ConfigurationJson.WriteOptions);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("{Component} could not read settings for instance '{Id}': {Exception}", Component, instanceId, ex.Message);
            return null;
        }
    }

    public Task SaveCollectorsConfigAsync(CancellationToken cancellationToken = default)
        => SaveCollectorsConfigAsync(null, cancellationToken);

    /// <summary>
    /// Rebuilds collectors.config from the in-memory instances, carrying each instance's existing <c>config</c>
    /// node over from the file so a managed-state update can never strip settings it didn't mean to touch.
    /// When <paramref name="settingsOverride"/> is supplied, that one instance's
    /// <c>config</c> node is replaced with the given node instead of being carried along unchanged — used by
    /// <see cref="UpdateCollectorRecordAsync"/>. Each instance's <c>id</c> is emitted as the record's section name.
    /// </summary>
    private async Task SaveCollectorsConfigAsync(
        (string InstanceId, JsonNode? Node, IReadOnlySet<string>? Redacted)? settingsOverride,
        CancellationToken cancellationToken)
    {
        string collectorsFile = Path.Combine(_configPath, CollectorsConfigFile);
        Directory.CreateDirectory(_configPath);
        await _saveLock.WaitAsync(cancellationToken);
        try
        {
            _selfSaving = true;

            JsonObject rootBefore;
            if (File.Exists(collectorsFile))
            {
                string existing = await File.ReadAllTextAsync(collectorsFile, cancellationToken);
                rootBefore = JsonNode.Parse(existing, null, ConfigurationJson.ReadOptions) as JsonObject ?? new JsonObject();
            }
            else
            {
                rootBefore = new JsonObject();
            }

            JsonObject? collectorsSectionBefore = rootBefore["collectors"] as JsonObject;
            // Record-kind types present before this rewrite, restamped below at the current schema version.
            var recordKindTypes = CollectorsConfigSchemas.Axis.TypesPresent(rootBefore);
            var root = new JsonObject
            {
                ["version"] = ReleaseVersion.StampFor(VersionHeader.ReadDocumentVersion(rootBefore)).ToJson(),
                // Preserve the read-only, file-only schema map across the managed-state rewrite.
                ["schemas"] = rootBefore["schemas"]?.DeepClone() ?? new JsonObject(),
            };
            var collectorsSection = new JsonObject();
            foreach (CollectorInstanceConfig instance in Collectors)
            {
                JsonObject? previousEntry = collectorsSectionBefore?[instance.Id] as JsonObject;
                JsonNode? configNode = settingsOverride is { } o && o.InstanceId == instance.Id
                    ? o.Node?.DeepClone()
                    : previousEntry?["config"]?.DeepClone();
                // The edit form submits every ordinary setting but omits secret values to keep them out of page state —
                // carry the stored secret form across for the caller's routed keys so the save can't erase it from the file.
                if (settingsOverride is { } edit && edit.Redacted is not null && edit.InstanceId == instance.Id
                    && configNode is JsonObject formObject)
                    SecretFields.CarryStored(formObject, previousEntry?["config"] as JsonObject, edit.Redacted);

                JsonObject entry = new()
                {
                    ["name"] = instance.Name,
                    ["type"] = instance.Type,
                    ["enabled"] = instance.Active,
                };

                if (!string.IsNullOrWhiteSpace(instance.Description))
                {
                    entry["description"] = instance.Description;
                }

                if (instance.Historians is { Count: > 0 })
                {
                    entry["historians"] = LinksToJson(instance.Historians);
                }

                if (configNode is not null)
                {
                    entry["config"] = configNode;
                }

                collectorsSection[instance.Id] = entry;
            }

            root["collectors"] = collectorsSection;

            CollectorsConfigSchemas.Axis.Restamp(root, recordKindTypes, _currentSchemaVersion);

            WriteOwnConfigFile(collectorsFile, root.ToJsonString(ConfigurationJson.WriteOptions));
        }
        catch (Exception ex)
        {
            _logger.LogCritical("{Component} could not save collectors config: {Exception}", Component, ex.Message);
            throw;
        }
        finally
        {
            _selfSaving = false;
            _saveLock.Release();
        }
    }

    /// <summary>The <c>historians</c> link-array element form: see <see cref="HistorianLink"/>.</summary>
    private static JsonArray LinksToJson(IEnumerable<HistorianLink> links)
    {
        JsonArray array = new();
        foreach (var link in links)
        {
            JsonObject element = new() { ["id"] = link.Id };
            if (!string.IsNullOrWhiteSpace(link.Dataset)) element["dataset"] = link.Dataset;
            array.Add(element);
        }

        return array;
    }

    /// <summary>
    /// Overwrites one of the "files" preserved for UI round-tripping: "settings.config" targets the first collector
    /// instance's settings; any other name overwrites that file directly. Returns false if the target file is
    /// missing or could not be written.
    /// </summary>
    public async Task<bool> SaveConfigAsJsonAsync(string configFile, string json, CancellationToken cancellationToken = default)
    {
        if (configFile == SettingsCompatKey)
        {
            var firstId = Collectors.FirstOrDefault()?.Id;
            return firstId is not null && await SaveInstanceSettingsAsync(firstId, json, cancellationToken);
        }

        string configFilePath = Path.Combine(_configPath, configFile);

        if (!File.Exists(configFilePath)) return false;

        try
        {
            ConfigFileWriter.WriteAtomic(configFilePath, json);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Component} could not save '{File}': {Exception}", Component, configFile, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Replaces the <c>collectors:&lt;id&gt;.config</c> node of one collector instance in collectors.config in place.
    /// <paramref name="settingsJson"/> may be either shape the settings editor round-trips: the full
    /// <c>{"Settings": {...}}</c> envelope (as returned by <see cref="GetInstanceSettingsAsJsonAsync"/>) or the
    /// bare settings object — the parsed <c>Settings</c> node is what gets written.
    /// </summary>
    public async Task<bool> SaveInstanceSettingsAsync(string instanceId, string settingsJson, CancellationToken ct = default, IReadOnlySet<string>? secretKeys = null)
    {
        string collectorsFile = Path.Combine(_configPath, CollectorsConfigFile);
        if (!File.Exists(collectorsFile))
        {
            return false;
        }

        await _saveLock.WaitAsync(ct);
        try
        {
            _selfSaving = true;
            JsonNode? root = JsonNode.Parse(settingsJson, null, ConfigurationJson.ReadOptions);
            JsonNode? settingsNode = root?["Settings"] ?? root?["settings"] ?? root;

            string text = await File.ReadAllTextAsync(collectorsFile, ct);
            if (JsonNode.Parse(text, null, ConfigurationJson.ReadOptions) is not JsonObject fileRoot)
            {
                fileRoot = new JsonObject();
            }

            JsonObject? entry = FindCollectorEntry(fileRoot, instanceId);
            if (entry is null)
            {
                return false;
            }

            JsonNode? newConfigNode = settingsNode?.DeepClone();
            // The edit form submits every ordinary setting but omits secret values — carry the file's own
            // stored form across for the caller's routed keys so this save can't wipe the secret from it.
            if (secretKeys is not null && newConfigNode is JsonObject newConfigObject)
                SecretFields.CarryStored(newConfigObject, entry["config"] as JsonObject, secretKeys);

            entry["config"] = newConfigNode;
            WriteOwnConfigFile(collectorsFile, fileRoot.ToJsonString(ConfigurationJson.WriteOptions));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogCritical("{Component} could not save settings for instance '{Id}': {Exception}", Component, instanceId, ex.Message);
            return false;
        }
        finally
        {
            _selfSaving = false;
            _saveLock.Release();
        }
    }

    /// <summary>Writes in-memory state to disk — retained for callers; the argument is unused.</summary>
    public Task SaveConfigToFiles(Dictionary<string, string> _) => SaveCollectorsConfigAsync();
}
