/*
 * Keeps instance map definitions in memory, grouped by file stem, so they can be edited and
 * written back to disk. LoadDomain clears the store, lists the *.map.json files under the domain's
 * instances folder in a content source and parses each one as a JSON array. Files that fail to
 * parse are remembered so that SaveAll does not delete them. Mutation methods set IsDirty, and
 * LoadDomain, SaveAll and Clear reset it. File names are matched case-insensitively after any
 * directory and the .map.json suffix are removed, and UpdateInstanceMapRequest's Clear set can
 * force optional members empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Stateful, dirty-tracking store for instance map definitions organized by file.
/// Each file in the instances/ directory contains a JSON array of instance map definitions.
/// </summary>
public class InstanceMapStore : IInstanceMapStore
{
    /// <summary>Maps file name → instance map definitions in that file.</summary>
    private readonly Dictionary<string, List<InstanceMapDefinition>> _files =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Stems of map files that could not be read; SaveAll keeps them on disk.</summary>
    private readonly HashSet<string> _unreadableFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each mutation sets this, including RemoveInstanceMap when no id matched; only LoadDomain,
    /// SaveAll and Clear set it back to false.
    /// </summary>
    public bool IsDirty { get; private set; }
    /// <summary>
    /// UTC time of the last SaveAll; LoadDomain leaves it unchanged and Clear sets it back to null.
    /// </summary>
    public DateTime? LastSavedAt { get; private set; }
    public string? CurrentDomainName { get; private set; }
    public string? LoadedInstancesDirectory { get; private set; }
    public string? LoadedInstancesPrefix { get; private set; }
    public IContentSource? LoadedFrom { get; private set; }

    // ── Persistence ───────────────────────────────────────────────────────────

    /// <summary>
    /// Disk-shaped convenience (content workbench, tests): loads the domain's
    /// *.map.json files through a DiskContentSource rooted at the domain's parent.
    /// </summary>
    public void LoadDomain(string domainPath, string? domainName = null)
    {
        var root = Path.GetFullPath(domainPath);
        // The content root is two levels above the domain, e.g. /content/domains/forest gives
        // /content; near the filesystem root it falls back to the parent or to the domain path
        // itself.
        var sourceRoot = Path.GetDirectoryName(Path.GetDirectoryName(root)) ?? Path.GetDirectoryName(root) ?? root;
        var source = new DiskContentSource(sourceRoot);
        // Gives the domain path relative to that root with forward slashes, e.g. "domains/forest".
        var domainRelative = ContentPath.Normalize(Path.GetRelativePath(sourceRoot, root).Replace('\\', '/'));

        // TrimEndingDirectorySeparator makes "…/forest/" yield "forest" instead of an empty name.
        LoadDomain(source, domainRelative, domainName ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(root)));

        // Keep workbench save semantics: advertise the instances directory only when
        // maps were actually loaded (SaveAll creates it on demand).
        var instancesDir = Path.Combine(root, "instances");
        LoadedInstancesDirectory = LoadedInstancesPrefix is not null ? instancesDir : null;
    }

    /// <summary>Loads the domain's *.map.json files through the content source
    /// and remembers that source as the one the maps were loaded from.</summary>
    public void LoadDomain(IContentSource source, string domainRelativePath, string? domainName = null)
    {
        // Both collections are emptied first so a reload never mixes files or unreadable stems
        // from an earlier domain.
        _files.Clear();
        _unreadableFiles.Clear();

        var domainPath = ContentPath.Normalize(domainRelativePath);
        // E.g. "domains/forest" becomes "domains/forest/instances".
        var instancesPrefix = ContentPath.Normalize(domainPath + "/instances");

        LoadedFrom = source;
        LoadedInstancesDirectory = null;

        // The listing is not recursive, so map files in subfolders of instances are never loaded.
        var mapFiles = source.List(instancesPrefix, "*" + MapJsonSuffix, recursive: false);
        // Stays null when the folder has no map files; the disk overload relies on this to decide
        // whether to set LoadedInstancesDirectory.
        LoadedInstancesPrefix = mapFiles.Count > 0 ? instancesPrefix : null;

        foreach (var relativePath in mapFiles)
        {
            // E.g. "domains/forest/instances/Caves.map.json" gives the key "Caves".
            var fileName = GetFileStem(relativePath);
            var json = source.ReadText(relativePath);

            List<InstanceMapDefinition>? defs;
            // A file that fails to parse, or holds a JSON null, is left out of the store. SaveAll
            // leaves it on disk, because it is remembered as unreadable.
            try { defs = JsonSerializer.Deserialize<List<InstanceMapDefinition>>(json, JsonOptions); }
            catch (JsonException) { _unreadableFiles.Add(fileName); continue; }
            if (defs == null) { _unreadableFiles.Add(fileName); continue; }

            // The keys are case-insensitive, so two files whose stems differ only by case share
            // one entry and the later one listed wins.
            _files[fileName] = defs;
        }

        // Without an explicit name, the last path segment is used, e.g. "domains/forest" gives
        // "forest".
        CurrentDomainName = domainName ?? LastSegment(domainPath);
        IsDirty = false;
    }

    private static string LastSegment(string logicalPath)
    {
        var slash = logicalPath.LastIndexOf('/');
        // When there is no slash, the whole path is returned unchanged.
        return slash >= 0 ? logicalPath[(slash + 1)..] : logicalPath;
    }

    /// <summary>
    /// Writes to whatever directory the caller passes, which may differ from the one the maps were
    /// loaded from.
    /// </summary>
    public void SaveAll(string instancesDirectory)
    {
        Directory.CreateDirectory(instancesDirectory);

        // Delete stale files no longer in store
        var existing = Directory.GetFiles(instancesDirectory, $"*{MapJsonSuffix}", SearchOption.TopDirectoryOnly);
        foreach (var f in existing)
        {
            var name = GetFileStem(f);
            // DeleteFile only changes memory; the file is removed from disk here, when its stem is
            // neither in the store nor marked unreadable.
            if (!_files.ContainsKey(name) && !_unreadableFiles.Contains(name))
                File.Delete(f);
        }

        // Every stored file is rewritten, changed or not; a file with no definitions is written as
        // "[]", and the file name takes the key's casing.
        foreach (var (fileName, definitions) in _files)
        {
            var filePath = Path.Combine(instancesDirectory, fileName + MapJsonSuffix);
            var json = JsonSerializer.Serialize(definitions, JsonOptions);
            File.WriteAllText(filePath, json);
        }

        // These are reached only after every write succeeds, so an I/O exception leaves IsDirty
        // true.
        IsDirty = false;
        LastSavedAt = DateTime.UtcNow;
    }

    public void Clear()
    {
        _files.Clear();
        _unreadableFiles.Clear();
        CurrentDomainName = null;
        IsDirty = false;
        LastSavedAt = null;
        LoadedInstancesDirectory = null;
        LoadedInstancesPrefix = null;
        // Forgetting the source means a following save has no loaded location to go by.
        LoadedFrom = null;
    }

    // ── Query ─────────────────────────────────────────────────────────────────

    public IEnumerable<string> GetFiles() => _files.Keys.OrderBy(k => k);

    /// <summary>
    /// Accepts "Caves", "Caves.map.json" or a path, because NormalizeName strips the directory and
    /// the suffix.
    /// </summary>
    public bool FileExists(string fileName) =>
        _files.ContainsKey(NormalizeName(fileName));

    // ── Mutation ──────────────────────────────────────────────────────────────

    public void CreateFile(string fileName)
    {
        var name = NormalizeName(fileName);
        // "Caves.map.json" and "caves" count as the same file here.
        if (_files.ContainsKey(name))
            throw new InvalidOperationException($"Instance map file '{fileName}' already exists.");
        _files[name] = [];
        IsDirty = true;
    }

    public void DeleteFile(string fileName)
    {
        if (!_files.Remove(NormalizeName(fileName)))
            throw new InvalidOperationException($"Instance map file '{fileName}' not found.");
        IsDirty = true;
    }

    public IEnumerable<InstanceMapDefinition> GetInstanceMaps(string fileName)
    {
        if (!_files.TryGetValue(NormalizeName(fileName), out var defs))
            throw new InvalidOperationException($"Instance map file '{fileName}' not found.");
        // The read-only wrapper still views the live list, so later adds and removes show through
        // it.
        return defs.AsReadOnly();
    }

    public InstanceMapDefinition? GetInstanceMap(string fileName, string id)
    {
        if (!_files.TryGetValue(NormalizeName(fileName), out var defs))
            throw new InvalidOperationException($"Instance map file '{fileName}' not found.");
        // A missing file throws, but a missing id returns null.
        return defs.FirstOrDefault(d => d.Id == id);
    }

    /// <summary>
    /// Ids are compared with ordinal, case-sensitive equality across all files.
    /// </summary>
    public bool InstanceMapExists(string id) =>
        _files.Values.Any(defs => defs.Any(d => d.Id == id));

    public string? FindFileContaining(string id)
    {
        foreach (var (file, defs) in _files)
            if (defs.Any(d => d.Id == id)) return file;
        return null;
    }

    public void AddInstanceMap(string fileName, InstanceMapDefinition definition)
    {
        if (!_files.TryGetValue(NormalizeName(fileName), out var defs))
            throw new InvalidOperationException($"Instance map file '{fileName}' not found.");
        // Ids must be unique across the whole store, not only within the target file; LoadDomain
        // does not check this for definitions read from disk.
        if (InstanceMapExists(definition.Id))
            throw new InvalidOperationException($"Instance map '{definition.Id}' already exists.");
        defs.Add(definition);
        IsDirty = true;
    }

    public void RemoveInstanceMap(string fileName, string id)
    {
        if (!_files.TryGetValue(NormalizeName(fileName), out var defs))
            throw new InvalidOperationException($"Instance map file '{fileName}' not found.");
        // Removes every definition with that id and does not fail when none match.
        defs.RemoveAll(d => d.Id == id);
        IsDirty = true;
    }

    public bool UpdateInstanceMap(string fileName, string id, UpdateInstanceMapRequest update)
    {
        // Unlike the other mutations, a missing file or id returns false instead of throwing.
        if (!_files.TryGetValue(NormalizeName(fileName), out var defs))
            return false;
        var idx = defs.FindIndex(d => d.Id == id);
        if (idx < 0) return false;

        var existing = defs[idx];
        // The with-expression stores a new record in the list slot, so references already handed
        // out keep the old values.
        defs[idx] = existing with
        {
            Name = update.Name ?? existing.Name,
            Description = update.Description ?? existing.Description,
            Type = update.Type ?? existing.Type,
            InstanceId = update.InstanceId ?? existing.InstanceId,
            // Optional members are preserved on omission;
            // explicit clear via update.Clear.
            Sources = update.ClearsSources ? new Dictionary<string, SourceDefinition>() : (update.Sources ?? existing.Sources),
            Map = update.ClearsMap ? [] : (update.Map ?? existing.Map),
            Properties = update.ClearsProperties
                ? new Dictionary<string, List<PropertyStrategyEntry>>()
                : (update.Properties ?? existing.Properties),
            Label = update.ClearsLabel ? null : (update.Label ?? existing.Label),
            Source = update.ClearsSource ? null : (update.Source ?? existing.Source),
            Target = update.ClearsTarget ? null : (update.Target ?? existing.Target),
        };
        IsDirty = true;
        return true;
    }

    public IEnumerable<InstanceMapDefinition> GetAllInstanceMaps() =>
        _files.Values.SelectMany(defs => defs);

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string NormalizeName(string fileName)
    {
        var name = Path.GetFileName(fileName);
        // Case-insensitive suffix check: "dir/Caves.MAP.JSON" gives "Caves", while "Caves.json" is
        // kept whole.
        return name.EndsWith(MapJsonSuffix, StringComparison.OrdinalIgnoreCase)
            ? name[..^MapJsonSuffix.Length]
            : name;
    }

    private static string GetFileStem(string filePath) => NormalizeName(filePath);

    private const string MapJsonSuffix = ".map.json";

    /// <summary>
    /// The polymorphic `object?` value holes round-trip their primitive
    /// JSON type — numbers stay int64/double, booleans stay bool.
    /// </summary>
    private sealed class ObjectPrimitiveConverter : JsonConverter<object?>
    {
        public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType switch
            {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.Number => reader.TryGetInt64(out var l) ? (object?)l : reader.GetDouble(),
                JsonTokenType.True => true,
                JsonTokenType.False => false,
                JsonTokenType.Null => null,
                _ => JsonSerializer.Deserialize<JsonElement>(ref reader, options)
            };
        public override void Write(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value, value!.GetType(), options);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters = { new ObjectPrimitiveConverter() }
    };
}

/// <summary>
/// Partial-update request for a single instance map. Reserved members and the
/// three headline collections (sources/map/properties) follow one uniform
/// state-transition rule:
///   - omitted        → leave unchanged ("not given")
///   - value          → replaces the existing member
///   - "&lt;member&gt;" in Clear → the member is cleared, regardless of value
/// </summary>
public record UpdateInstanceMapRequest(
    string? Name = null,
    string? Description = null,
    string? Type = null,
    string? InstanceId = null,
    Dictionary<string, SourceDefinition>? Sources = null,
    List<MapEntry>? Map = null,
    Dictionary<string, List<PropertyStrategyEntry>>? Properties = null,
    IReadOnlySet<string>? Clear = null,
    string? Label = null,
    string? Source = null,
    string? Target = null)
{
    /// <summary>
    /// These strings are what callers put in Clear to empty the matching member.
    /// </summary>
    public const string ClearSources = "sources";
    public const string ClearMap = "map";
    public const string ClearProperties = "properties";
    public const string ClearLabel = "label";
    public const string ClearSource = "source";
    public const string ClearTarget = "target";

    /// <summary>
    /// A null Clear clears nothing; case sensitivity follows the comparer of the set the caller
    /// passes.
    /// </summary>
    private bool IsCleared(string member) => Clear != null && Clear.Contains(member);

    public bool ClearsSources => IsCleared(ClearSources);
    public bool ClearsMap => IsCleared(ClearMap);
    public bool ClearsProperties => IsCleared(ClearProperties);
    public bool ClearsLabel => IsCleared(ClearLabel);
    public bool ClearsSource => IsCleared(ClearSource);
    public bool ClearsTarget => IsCleared(ClearTarget);
}
