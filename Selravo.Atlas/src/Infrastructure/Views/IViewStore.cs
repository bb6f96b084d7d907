/*
 * Keeps saved views in two in-memory indexes, records by id and a set of ids per domain, filled at
 * construction from every views file on disk, and after each create, update or delete rewrites
 * that domain's whole file from memory. The three mutating methods run one at a time under a
 * semaphore, while reads go straight to the dictionaries and lock only the per-domain HashSet
 * while enumerating it. View names are unique within a domain, compared case-insensitively.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Selravo.Atlas.Infrastructure.Views;

/// <summary>Thrown when a view name is already taken within its domain.</summary>
public sealed class DuplicateViewNameException : Exception
{
    public DuplicateViewNameException(string domain, string name)
        : base($"A view named '{name}' already exists in domain '{domain}'.")
    {
        Domain = domain;
        Name = name;
    }

    public string Domain { get; }
    public string Name { get; }
}

/// <summary>
/// JSON file-backed saved-view store. One file per domain at
/// {DataDirectory}/views/{domain}.views.json; writes lock-guarded (single writer).
/// </summary>
public sealed class JsonViewStore : IViewStore
{
    private readonly string _viewsDirectory;
    private readonly ILogger<JsonViewStore> _logger;

    /// <summary>
    /// The same options serve reading and writing, so files on disk carry indented camelCase
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    // In-memory cache keyed by view id; per-domain id index.
    private readonly ConcurrentDictionary<Guid, ViewRecord> _byId = new();
    /// <summary>
    /// HashSet is not thread-safe, so every read or change of a set locks on the set itself; sets
    /// are only ever added here, never removed, even once emptied.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<Guid>> _byDomain = new();

    // Single-writer guard: all mutations flow through this lock.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public JsonViewStore(IOptions<ViewStoreOptions> options, ILogger<JsonViewStore> logger)
    {
        var dataDir = options.Value.DataDirectory;
        if (string.IsNullOrWhiteSpace(dataDir))
        {
            // An empty or whitespace DataDirectory falls back to the process working directory, so
            // views land in ./views there.
            dataDir = Directory.GetCurrentDirectory();
        }

        _viewsDirectory = Path.Combine(dataDir, "views");
        _logger = logger;

        Directory.CreateDirectory(_viewsDirectory);
        // Loading runs in the constructor, so the store is fully populated before any call; a file
        // that fails to load is logged and skipped rather than thrown.
        LoadExistingViews();
    }

    /// <summary>Views in a domain in name order; empty if none.</summary>
    public IReadOnlyList<ViewRecord> ListByDomain(string domain)
    {
        if (!_byDomain.TryGetValue(domain, out var set))
        {
            return [];
        }

        lock (set)
        {
            // Ids still in the set but already removed from _byId, as during a delete, are
            // filtered out instead of returned as null.
            return set
                .Select(id => _byId.TryGetValue(id, out var r) ? r : null)
                .Where(r => r is not null)
                .Cast<ViewRecord>()
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>Single view by id, null if missing.</summary>
    public ViewRecord? GetById(Guid id) =>
        _byId.TryGetValue(id, out var r) ? r : null;

    /// <summary>Create a view; the stored Cypher is verbatim; throws DuplicateViewNameException on a taken name.</summary>
    public async Task<ViewRecord> CreateAsync(string domain, string name, string cypher, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            // The duplicate check and the insert both happen under the write lock, so two
            // concurrent creates of "Sales" and "sales" cannot both pass.
            if (DomainContainsName(domain, name, null))
            {
                throw new DuplicateViewNameException(domain, name);
            }

            var now = DateTime.UtcNow;
            var record = new ViewRecord(
                Guid.NewGuid(),
                domain,
                name,
                cypher,
                now,
                now);

            // The record goes into _byId before its id joins the domain set, so a reader that sees
            // the id finds the record.
            _byId[record.Id] = record;
            var set = _byDomain.GetOrAdd(domain, _ => []);
            lock (set)
            {
                set.Add(record.Id);
            }

            WriteDomainFile(domain);
            _logger.LogDebug("Created view {ViewId} '{Name}' in domain '{Domain}'", record.Id, record.Name, record.Domain);

            return record;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Update a view; null when missing, throws DuplicateViewNameException on a name collision.</summary>
    public async Task<ViewRecord?> UpdateAsync(Guid id, string? name, string? cypher, CancellationToken ct)
    {
        // This check outside the lock avoids queuing for the lock on an unknown id; it is repeated
        // inside because a delete may win the lock first.
        if (!_byId.TryGetValue(id, out _))
        {
            return null;
        }

        await _writeLock.WaitAsync(ct);
        try
        {
            if (!_byId.TryGetValue(id, out var existing))
            {
                return null;
            }

            // A null argument keeps the current value; Id, Domain and CreatedAt never change on
            // update.
            var newName = name ?? existing.Name;
            var newCypher = cypher ?? existing.Cypher;

            // Renaming "Sales" to "sales" differs ordinally, so the check runs, but ignoreId skips
            // the view itself and the case-only rename is allowed.
            if (!string.Equals(newName, existing.Name, StringComparison.Ordinal) &&
                DomainContainsName(existing.Domain, newName, id))
            {
                throw new DuplicateViewNameException(existing.Domain, newName);
            }

            var updated = existing with
            {
                Name = newName,
                Cypher = newCypher,
                UpdatedAt = DateTime.UtcNow,
            };

            // The domain set needs no change because the id and domain stay the same.
            _byId[id] = updated;
            WriteDomainFile(updated.Domain);
            _logger.LogDebug("Updated view {ViewId} in domain '{Domain}'", id, updated.Domain);

            return updated;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Delete a view; false when missing or already gone.</summary>
    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct)
    {
        if (!_byId.ContainsKey(id))
        {
            return false;
        }

        await _writeLock.WaitAsync(ct);
        try
        {
            // TryRemove fails when another delete removed the id between the check above and
            // acquiring the lock.
            if (!_byId.TryRemove(id, out var record))
            {
                return false;
            }

            if (_byDomain.TryGetValue(record.Domain, out var set))
            {
                lock (set)
                {
                    set.Remove(id);
                }
            }

            WriteDomainFile(record.Domain);
            _logger.LogDebug("Deleted view {ViewId} from domain '{Domain}'", id, record.Domain);

            return true;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// ignoreId lets an update skip its own record when testing a new name.
    /// </summary>
    private bool DomainContainsName(string domain, string name, Guid? ignoreId)
    {
        if (!_byDomain.TryGetValue(domain, out var set))
        {
            return false;
        }

        lock (set)
        {
            foreach (var id in set)
            {
                if (ignoreId.HasValue && id == ignoreId.Value)
                {
                    continue;
                }

                if (_byId.TryGetValue(id, out var r) && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The whole file is rebuilt from memory each time rather than patched, so it always mirrors
    /// the current set for that domain.
    /// </summary>
    private void WriteDomainFile(string domain)
    {
        var filePath = GetDomainFilePath(domain);

        if (!_byDomain.TryGetValue(domain, out var set))
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            return;
        }

        List<ViewRecord> ids;
        lock (set)
        {
            // On disk views are ordered by CreatedAt, unlike the name order ListByDomain returns.
            ids = set
                .Select(id => _byId.TryGetValue(id, out var r) ? r : null)
                .Where(r => r is not null)
                .Cast<ViewRecord>()
                .OrderBy(r => r.CreatedAt)
                .ToList();
        }

        // When a domain's last view is deleted its file is removed, while its empty set stays in
        // memory.
        if (ids.Count == 0)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            return;
        }

        var file = new DomainViewsFile(domain, ids);
        var json = JsonSerializer.Serialize(file, JsonOptions);
        File.WriteAllText(filePath, json);
    }

    private void LoadExistingViews()
    {
        if (!Directory.Exists(_viewsDirectory))
        {
            return;
        }

        var count = 0;
        // Only top-level files matching *.views.json are read, and each record's domain comes from
        // the JSON Domain property, not from the file name.
        foreach (var filePath in Directory.EnumerateFiles(_viewsDirectory, "*.views.json"))
        {
            try
            {
                var json = File.ReadAllText(filePath);
                var file = JsonSerializer.Deserialize<DomainViewsFile>(json, JsonOptions);
                if (file is null || file.Views is null)
                {
                    continue;
                }

                var set = _byDomain.GetOrAdd(file.Domain, _ => []);
                foreach (var record in file.Views)
                {
                    // A record id found again in a later file replaces the earlier record in
                    // _byId.
                    _byId[record.Id] = record;
                    lock (set)
                    {
                        set.Add(record.Id);
                    }
                    count++;
                }
            }
            catch (Exception ex)
            {
                // A skipped file's views are absent from memory, so a later create in that domain
                // rewrites the file with only the in-memory views.
                _logger.LogWarning(ex, "Failed to load views from {File}", filePath);
            }
        }

        _logger.LogInformation("Loaded {Count} views from disk", count);
    }

    /// <summary>
    /// The domain string goes into the file name as given, so "sales" maps to
    /// views/sales.views.json.
    /// </summary>
    private string GetDomainFilePath(string domain) => Path.Combine(_viewsDirectory, $"{domain}.views.json");

    /// <summary>
    /// On-disk shape for one domain's views file: the domain and its full view records.
    /// </summary>
    private sealed record DomainViewsFile(string Domain, List<ViewRecord> Views);
}
