using Microsoft.Extensions.Logging;
using System.Threading;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Stores per-session file attachments on local disk under
/// <c>{DataDirectory}/sessions/{sessionId}/files/</c>. Headless /
/// DataDirectory-absent fallback is the process working directory.
/// </summary>
public sealed class FileSystemSessionFileStore : ISessionFileStore
{
    /// <summary>Per-file size cap
    /// (Requirement 4.3.1 — "10 MB or smaller").</summary>
    public const long MaxFileSizeBytes = 10 * 1024 * 1024;

    /// <summary>Per-request attachment cap
    /// (Requirement 4.3.1).</summary>
    public const int MaxFilesPerRequest = 5;

    /// <summary>Windows-invalid path characters; control chars are rejected separately.</summary>
    private static readonly char[] InvalidNameChars = ['<', '>', ':', '"', '|', '?', '*'];

    private readonly string _sessionsRoot;
    private readonly ILogger<FileSystemSessionFileStore> _logger;

    public FileSystemSessionFileStore(AgentOptions options, ILogger<FileSystemSessionFileStore> logger)
    {
        // The sessions root is created eagerly so the reaper and listings can rely on it existing.
        _sessionsRoot = Path.Combine(options.DataDirectory ?? Directory.GetCurrentDirectory(), "sessions");
        _logger = logger;
        Directory.CreateDirectory(_sessionsRoot);
    }

    public async Task<IReadOnlyList<SessionFileMetadata>> SaveAsync(
        string sessionId,
        IReadOnlyList<SessionFileUpload> files,
        CancellationToken ct = default)
    {
        if (files.Count == 0)
        {
            // An empty batch reuses the invalid-name exception type, so callers see it as a
            // bad-request style failure.
            throw new InvalidSessionFileNameException("At least one file is required.");
        }

        if (files.Count > MaxFilesPerRequest)
        {
            throw new TooManySessionFilesException($"Request carries {files.Count} files; the per-request cap is {MaxFilesPerRequest}.");
        }

        // Sanitize ALL names up front so a single bad name fails the whole
        // batch (all-or-nothing).
        var sanitizedNames = files.Select(f => SanitizeFileName(f.FileName)).ToList();

        // Session id is validated here and throws before anything is created on disk.
        var dir = GetFilesDirectory(sessionId);
        Directory.CreateDirectory(dir);

        // Later attachment wins on a name collision (Requirement 4.3.5):
        // evict any pre-existing file whose case-insensitive name matches
        // BEFORE writing the new content.
        var written = new List<string>();
        var backups = new List<(string Path, string Backup)>();
        try
        {
            var saved = new List<SessionFileMetadata>();
            for (var i = 0; i < files.Count; i++)
            {
                var name = sanitizedNames[i];
                var path = Path.Combine(dir, name);

                var existing = FindExistingPath(dir, name);
                // A file from before this batch is copied aside first, so a rollback can put it
                // back; the copy is removed once the batch succeeds.
                if (existing is not null && !written.Contains(existing))
                {
                    var backup = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                    File.Copy(existing, backup);
                    backups.Add((existing, backup));
                }

                // Only a case-variant existing file needs deleting first; an exact-name match is
                // overwritten by File.Create, and on case-insensitive file systems deleting it
                // would leave the old casing on disk.
                if (existing is not null && !string.Equals(Path.GetFileName(existing), name, StringComparison.Ordinal))
                {
                    File.Delete(existing);
                }

                // Stream the upload to disk — never buffer the whole file in
                // memory (Requirement 5.5: bounded memory for large files
                // "by streaming content through rather than buffering it").
                //
                // Dispose precedes the size read below, so buffered writes
                // are flushed before the metadata is computed.
                await using (var output = File.Create(path))
                {
                    // Registered for rollback before any bytes are written, so a failure mid-copy
                    // still removes the partial file.
                    written.Add(path);
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await files[i].Content.ReadAsync(buffer, ct)) > 0)
                    {
                        total += read;
                        // Checked per chunk, so an oversized upload is aborted after at most about
                        // 80 KiB beyond the 10 MB cap rather than after reading the whole stream.
                        if (total > MaxFileSizeBytes)
                        {
                            throw new SessionFileTooLargeException(
                                $"File '{files[i].FileName}' exceeds the {MaxFileSizeBytes / (1024 * 1024)} MB per-file limit.");
                        }

                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    }
                }

                // Size and timestamp come from the file on disk, not the byte counter, after the
                // stream is disposed.
                var info = new FileInfo(path);
                saved.Add(new SessionFileMetadata
                {
                    Name = name,
                    MimeType = files[i].ContentType ?? "application/octet-stream",
                    SizeBytes = info.Length,
                    UploadedAt = info.LastWriteTimeUtc,
                });
                _logger.LogDebug(
                    "Saved session file {SessionId}/{Name} ({Bytes} bytes)",
                    sessionId, name, info.Length);
            }

            foreach (var (_, backup) in backups)
            {
                try { File.Delete(backup); }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Failed to remove session file backup {Path}", backup);
                }
            }

            return saved;
        }
        catch
        {
            // All-or-nothing: roll back every file written in this batch, then restore the files
            // it replaced or evicted.
            foreach (var p in written)
            {
                try { if (File.Exists(p)) File.Delete(p); }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Failed to roll back partial session file {Path}", p);
                }
            }

            foreach (var (p, backup) in backups)
            {
                try { File.Move(backup, p, overwrite: true); }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Failed to restore session file {Path}", p);
                }
            }

            // Cleanup failures are only logged; the original exception is what the caller sees.
            throw;
        }
    }

    public Task<IReadOnlyList<SessionFileMetadata>> ListAsync(string sessionId, CancellationToken ct = default)
    {
        var dir = GetFilesDirectory(sessionId);
        if (!Directory.Exists(dir))
        {
            return Task.FromResult<IReadOnlyList<SessionFileMetadata>>(Array.Empty<SessionFileMetadata>());
        }

        var info = new DirectoryInfo(dir);
        // Ordering is case-insensitive to match the case-insensitive name lookup used elsewhere.
        var list = info.GetFiles()
            .Select(fi => new SessionFileMetadata
            {
                Name = fi.Name,
                MimeType = SessionFileMimeTypes.ResolveByExtension(fi.Extension),
                SizeBytes = fi.Length,
                UploadedAt = fi.LastWriteTimeUtc,
            })
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return Task.FromResult<IReadOnlyList<SessionFileMetadata>>(list);
    }

    public Task<bool> DeleteAsync(string sessionId, string fileName, CancellationToken ct = default)
    {
        var dir = GetFilesDirectory(sessionId);
        string sanitized;
        try
        {
            // An unsanitizable name cannot exist on disk, so it reports not found instead of
            // throwing.
            sanitized = SanitizeFileName(fileName);
        }
        catch (InvalidSessionFileNameException)
        {
            return Task.FromResult(false);
        }

        var path = FindExistingPath(dir, sanitized);
        if (path is null)
        {
            return Task.FromResult(false);
        }

        File.Delete(path);
        return Task.FromResult(true);
    }

    public Task<int> ClearAsync(string sessionId, CancellationToken ct = default)
    {
        var dir = GetFilesDirectory(sessionId);
        if (!Directory.Exists(dir))
        {
            return Task.FromResult(0);
        }

        // Only top-level files are removed; the directory itself and any subdirectories stay.
        var files = Directory.GetFiles(dir);
        foreach (var f in files)
        {
            File.Delete(f);
        }

        return Task.FromResult(files.Length);
    }

    public string? ResolvePath(string sessionId, string fileName)
    {
        var dir = GetFilesDirectory(sessionId);
        if (!Directory.Exists(dir))
        {
            return null;
        }

        string sanitized;
        try
        {
            sanitized = SanitizeFileName(fileName);
        }
        catch (InvalidSessionFileNameException)
        {
            return null;
        }

        return FindExistingPath(dir, sanitized);
    }

    public void DeleteSessionDirectory(string sessionId)
    {
        // Goes through GetFilesDirectory, so separators and ".." in the session id are rejected.
        var sessionDir = Path.GetDirectoryName(GetFilesDirectory(sessionId))!;
        if (Directory.Exists(sessionDir))
        {
            Directory.Delete(sessionDir, recursive: true);
        }
    }

    /// <summary>
    /// Startup orphan reaper: enumerate <c>{DataDirectory}/sessions/*</c>
    /// and delete any directory whose session id is unknown to the
    /// session store.
    /// </summary>
    public async Task<int> ReapOrphanedDirectoriesAsync(ISessionStore sessionStore, CancellationToken ct = default)
    {
        if (!Directory.Exists(_sessionsRoot))
        {
            return 0;
        }

        int reaped = 0;
        foreach (var dir in Directory.EnumerateDirectories(_sessionsRoot))
        {
            var sessionId = Path.GetFileName(dir);
            // Awaited one directory at a time; a lookup failure aborts the sweep, unlike a delete
            // failure which is logged and skipped.
            var session = await sessionStore.GetSessionAsync(sessionId, ct);
            if (session is null)
            {
                try
                {
                    Directory.Delete(dir, recursive: true);
                    reaped++;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Reaper: could not remove orphaned session file directory {SessionId}", sessionId);
                }
            }
        }

        if (reaped > 0)
        {
            _logger.LogInformation("Startup reaper removed {Count} orphaned session file director(ies)", reaped);
        }

        return reaped;
    }

    // ===================== helpers =====================

    private string GetFilesDirectory(string sessionId)
    {
        // Session ids become a path segment, so separators and ".." are rejected to keep the path
        // under the sessions root.
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Contains('/') || sessionId.Contains('\\') || sessionId.Contains(".."))
        {
            throw new InvalidSessionFileNameException($"Invalid session id '{sessionId}'.");
        }

        return Path.Combine(_sessionsRoot, sessionId, "files");
    }

    /// <summary>
    /// Case-insensitive lookup of an existing on-disk file by logical name.
    /// Returns the actual on-disk path whose filename matches ignoring case,
    /// or null when no file with that name exists.
    /// </summary>
    private static string? FindExistingPath(string dir, string fileName)
    {
        if (!Directory.Exists(dir))
        {
            return null;
        }

        // Returns the first match in enumeration order; more than one case-variant match is
        // possible on case-sensitive file systems.
        return Directory.EnumerateFiles(dir)
            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Leaf-only model: traversal tokens or any path separator are rejected
    /// outright — never stripped to a basename, so a hostile name is never
    /// masked. Then the leaf is sanitized for Windows-invalid/control
    /// characters and capped at 200 chars.
    /// </summary>
    private static string SanitizeFileName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidSessionFileNameException("File name is empty.");
        }

        // Rejects any "..", so names such as "a..b.txt" are refused too.
        if (raw.Contains('/') || raw.Contains('\\') || raw.Contains(".."))
        {
            throw new InvalidSessionFileNameException(
                $"File name '{raw}' contains a path separator or traversal sequence and was rejected.");
        }

        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // Invalid characters are dropped silently, e.g. "re:port?.txt" becomes "report.txt".
            if (ch < 0x20 || Array.IndexOf(InvalidNameChars, ch) >= 0)
            {
                continue;
            }

            sb.Append(ch);
        }

        var cleaned = sb.ToString().Trim();
        if (cleaned.Length == 0)
        {
            throw new InvalidSessionFileNameException($"File name '{raw}' contains no valid characters after sanitization.");
        }

        // Truncation can cut off the extension and can make two long names collide.
        return cleaned.Length > 200 ? cleaned[..200] : cleaned;
    }
}
