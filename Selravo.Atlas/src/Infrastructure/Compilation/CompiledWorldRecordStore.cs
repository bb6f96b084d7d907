/*
 * Keeps compiled-world records as one JSON list in a single file. Every call locks the gate, reads
 * the whole file, changes the list in memory and writes it all back. A write goes to a temp file
 * that is then moved over the target. Records are keyed by branch and domain. A missing or
 * unreadable file reads as an empty list.
 */
using System.Text.Json;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// File-backed envelope store: one JSON file holding every record.
/// </summary>
/// <remarks>
/// Filename is fixed (<c>compiled-worlds.json</c>) — there's at most one
/// service-pod worth of compile records, so a per-record file would be
/// over-engineering for a list this size. Writes go to a sibling
/// <c>*.tmp-*</c> file and atomic-rename into place, mirroring
/// <see cref="Query.PersistedQueryService"/>'s pattern: a crash mid-write
/// leaves the prior file intact.
/// </remarks>
public sealed class CompiledWorldRecordStore : ICompiledWorldRecordStore
{
    private readonly string _filePath;
    private readonly ILogger<CompiledWorldRecordStore> _logger;
    /// <summary>
    /// Serializes read-modify-write sequences within this instance only.
    /// </summary>
    private readonly object _gate = new();

    public CompiledWorldRecordStore(
        IOptions<CompiledWorldRecordStoreOptions> options,
        ILogger<CompiledWorldRecordStore> logger)
    {
        var dataDir = options.Value.DataDirectory;
        // A blank or whitespace setting falls back to the process working directory.
        if (string.IsNullOrWhiteSpace(dataDir))
        {
            dataDir = Directory.GetCurrentDirectory();
        }

        Directory.CreateDirectory(dataDir);
        _filePath = Path.Combine(dataDir, "compiled-worlds.json");
        _logger = logger;
    }

    public IReadOnlyList<CompiledWorldRecord> LoadAll()
    {
        lock (_gate)
        {
            return LoadAllUnlocked();
        }
    }

    public void Upsert(CompiledWorldRecord record)
    {
        lock (_gate)
        {
            var list = LoadAllUnlocked();
            // Drops any record with the same key, so the list keeps one record per branch and
            // domain.
            list.RemoveAll(r => IsSameKey(r, record.Branch, record.Domain));
            list.Add(record);
            WriteAllUnlocked(list);
        }
    }

    public bool Remove(string branch, string domain)
    {
        lock (_gate)
        {
            var list = LoadAllUnlocked();
            var removed = list.RemoveAll(r => IsSameKey(r, branch, domain));
            // When nothing matched, the file is not rewritten and the call returns false.
            if (removed == 0)
            {
                return false;
            }

            WriteAllUnlocked(list);
            return true;
        }
    }

    private List<CompiledWorldRecord> LoadAllUnlocked()
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            var list = JsonSerializer.Deserialize<List<CompiledWorldRecord>>(json, JsonOptions);
            return list ?? [];
        }
        catch (Exception ex)
        {
            // After a failure, the next Upsert overwrites the bad file with only its own record.
            _logger.LogWarning(ex,
                "Compiled-world record file {File} is malformed; starting with an empty list.",
                _filePath);
            return [];
        }
    }

    private void WriteAllUnlocked(List<CompiledWorldRecord> records)
    {
        var json = JsonSerializer.Serialize(records, JsonOptions);
        // A unique suffix gives each write its own temp file; the overwriting move replaces the
        // target in one step.
        var tempPath = $"{_filePath}.tmp-{Guid.NewGuid():N}";
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, _filePath, overwrite: true);
    }

    /// <summary>
    /// Keys differing only in case are separate records.
    /// </summary>
    private static bool IsSameKey(CompiledWorldRecord record, string branch, string domain) =>
        string.Equals(record.Branch, branch, StringComparison.Ordinal)
            && string.Equals(record.Domain, domain, StringComparison.Ordinal);

    /// <summary>
    /// Reads use the same options, so camel-case names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
