using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Storage.Gage;

/// <summary>
/// File-based <see cref="IGageUsageLog"/>. One JSONL file per UTC day under the
/// configured directory; readers skip blank or malformed lines rather than
/// failing the whole query. Append is serialized through a
/// <see cref="SemaphoreSlim"/> because concurrent writers on the same file
/// handle interleaved bytes — file-per-day doesn't save us here since two
/// requests landing on the same day still open the same file.
/// </summary>
public sealed class GageUsageLog : IGageUsageLog
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; changing them changes the
    /// format of every line already written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private const string Component = "Gage";

    private readonly string _directory;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _gate;

    public GageUsageLog(string directory, ILogger logger)
    {
        _directory = directory;
        _logger = logger;
        _gate = new SemaphoreSlim(1, 1);
    }

    public string DirectoryPath => _directory;

    public async Task AppendAsync(UsageLogEntry entry)
    {
        Directory.CreateDirectory(_directory);

        // The day file is named from the entry's own timestamp, so an entry with a non-UTC
        // timestamp lands in the file for that clock's date.
        var fileName = $"{entry.Timestamp:yyyy-MM-dd}.jsonl";
        var file = Path.Combine(_directory, fileName);
        // One entry per line; the trailing newline keeps the next append from running onto this
        // line.
        var line = JsonSerializer.Serialize(entry, JsonOptions) + "\n";

        // Only the file write is inside the gate; serialization is done before waiting so the lock
        // is held for as short a time as possible.
        await _gate.WaitAsync();
        try
        {
            await File.AppendAllTextAsync(file, line);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<IReadOnlyList<UsageLogEntry>> ReadAllAsync() =>
        ReadFilesAsync(_ => true, _ => true);

    public Task<IReadOnlyList<UsageLogEntry>> ReadRangeAsync(DateTime fromUtc, DateTime toUtc)
    {
        // Files are named by date — prune by file first, then filter by entry
        // timestamp within the surviving day files.
        return ReadFilesAsync(
            file => IsDateInRange(file, fromUtc, toUtc),
            entry => entry.Timestamp >= fromUtc && entry.Timestamp <= toUtc);
    }

    /// <summary>
    /// Compares calendar dates only, so a file is kept when any part of its day falls in the range;
    /// entries are then filtered exactly.
    /// </summary>
    private static bool IsDateInRange(string file, DateTime fromUtc, DateTime toUtc)
    {
        var stem = Path.GetFileNameWithoutExtension(file);
        // A file whose name is not a date is read anyway and left to the per-entry filter.
        if (!DateOnly.TryParseExact(stem, "yyyy-MM-dd", out var fileDate)) return true;
        return fileDate >= DateOnly.FromDateTime(fromUtc)
            && fileDate <= DateOnly.FromDateTime(toUtc);
    }

    private async Task<IReadOnlyList<UsageLogEntry>> ReadFilesAsync(
        Func<string, bool> includeFile, Func<UsageLogEntry, bool> includeEntry)
    {
        if (!Directory.Exists(_directory)) return [];

        var entries = new List<UsageLogEntry>();
        // Ordinal order on yyyy-MM-dd names is date order, so entries come back oldest file first.
        foreach (var file in Directory.EnumerateFiles(_directory, "*.jsonl").OrderBy(f => f, StringComparer.Ordinal))
        {
            if (!includeFile(file)) continue;

            var lines = await File.ReadAllLinesAsync(file);
            foreach (var line in lines)
            {
                // Blank lines, such as a trailing newline, are skipped without a warning.
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var entry = JsonSerializer.Deserialize<UsageLogEntry>(line, JsonOptions);
                    // A literal null line deserializes to null and is dropped.
                    if (entry is not null && includeEntry(entry)) entries.Add(entry);
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning("{Component} skipping malformed line in {File}: {Error}",
                        Component, file, ex.Message);
                }
            }
        }

        return entries;
    }
}

/// <summary>
/// Garbage collection for the usage log: deletes day files older than the
/// retention period.
/// </summary>
public static class GageUsageRetention
{
    /// <summary>
    /// Returns how many files were deleted; only files whose names parse as yyyy-MM-dd are ever
    /// touched.
    /// </summary>
    public static int PurgeOlderThan(string directory, int retentionDays, DateTime today)
    {
        if (!Directory.Exists(directory)) return 0;

        // With today 2024-03-10 and retention 7, the cutoff is 2024-03-03: files dated 03-02 and
        // earlier are deleted, while 03-03 is kept.
        var cutoff = today.Date.AddDays(-retentionDays);
        var purged = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*.jsonl"))
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            if (!DateTime.TryParseExact(stem, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var fileDate)) continue;

            if (fileDate < cutoff)
            {
                File.Delete(file);
                purged++;
            }
        }
        return purged;
    }
}
