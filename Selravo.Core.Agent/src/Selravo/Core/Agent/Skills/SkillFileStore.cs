using System.Linq;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Skills;

/// <summary>
/// Filesystem-backed implementation of <see cref="ISkillFileStore"/>.
///
/// Files are stored loose alongside the skill definition (<c>&lt;skillDir&gt;/&lt;fileName&gt;</c>).
///
/// <para><b>Security</b>: All file names are sanitised — only the bare leaf name is used.
/// Path-traversal sequences and directory components are rejected; names exceeding 200 characters
/// are truncated. The resulting path is always verified to be directly inside the skill folder.</para>
///
/// <para>Concurrent uploads to the same filename are last-write-wins at the OS level.</para>
/// </summary>
public sealed class SkillFileStore : ISkillFileStore
{
    // ---------------------------------------------------------------
    // Constants
    // ---------------------------------------------------------------
    public const long MaxFileSizeBytes = 10 * 1024 * 1024; // 10 MB per file

    // Script extensions that are flagged as executable (.py, .sh, .js, .ps1).
    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".py", ".sh", ".js", ".ps1"
    };

    // Non-executable scripts / data / documents the agent may read.
    private static readonly HashSet<string> DocumentAndDataExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".txt", ".json", ".csv", ".xml", ".yaml", ".yml", ".pdf"
    };

    // The combined allowlist.
    private static readonly HashSet<string> AllowedExtensions = new(
        ExecutableExtensions.Concat(DocumentAndDataExtensions),
        StringComparer.OrdinalIgnoreCase
    );

    // Names of the reserved skill files that cannot be used as file names.
    private const string SkillDefinitionFileName = "SKILL.md";

    // Characters that are invalid in file names across all supported platforms
    // (union of Windows + POSIX reserved characters, excluding path separators which are
    // covered by the traversal check in SanitizeFileName).
    private static readonly char[] InvalidNameChars = ['<', '>', ':', '"', '|', '?', '*'];

    // ---------------------------------------------------------------
    // ISkillFileStore implementation
    // ---------------------------------------------------------------

    public async Task<IReadOnlyList<SkillFileMetadata>> SaveAsync(
        string skillDirectory,
        IReadOnlyList<SkillFileUpload> files,
        CancellationToken ct = default)
    {
        // An empty batch throws instead of returning an empty list, so callers always report it as
        // an invalid request.
        if (files.Count == 0)
            throw new InvalidSkillFileNameException("At least one file is required.");

        // Resolve the skill root once — used for boundary checks in ValidateAndSanitize.
        var skillRoot = Path.GetFullPath(skillDirectory);

        // Pre-validate all file names before creating the directory or writing a single byte.
        // This is the early-abort guarantee: if any name is rejected, nothing is written.
        var sanitizedNames = files.Select(f => ValidateAndSanitizeFileName(f.FileName, skillRoot)).ToList();

        // The directory is created only after every name has passed validation, so a rejected
        // batch leaves no new folder.
        Directory.CreateDirectory(skillRoot);

        var written = new List<string>();
        var backups = new List<(string Path, string Backup)>();
        try
        {
            var saved = new List<SkillFileMetadata>();
            for (var i = 0; i < files.Count; i++)
            {
                var fileName = sanitizedNames[i];
                var targetPath = Path.Combine(skillRoot, fileName);

                // If any existing file on disk matches this file name case-insensitively
                // but doesn't match exactly, remove it first so we don't leave a stale
                // differently-cased duplicate. On a case-sensitive filesystem a re-upload
                // with different casing would otherwise create two distinct entries.
                var existingPath = FindExistingPath(skillRoot, fileName);
                if (existingPath is not null && !written.Contains(existingPath))
                {
                    var backupPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                    File.Copy(existingPath, backupPath);
                    backups.Add((existingPath, backupPath));
                }
                // The delete happens only when the casing differs. An exact match is simply
                // overwritten by File.Create below.
                if (existingPath is not null && !string.Equals(Path.GetFileName(existingPath), fileName, StringComparison.Ordinal))
                    File.Delete(existingPath);

                await using (var output = File.Create(targetPath))
                {
                    // The path is recorded before any byte is copied, so an oversized or cancelled
                    // stream still has its partial file removed in the catch block.
                    written.Add(targetPath);

                    var buffer = new byte[81920]; // 80 KB
                    long total = 0;
                    int read;
                    while ((read = await files[i].Content.ReadAsync(buffer, ct)) > 0)
                    {
                        total += read;
                        // The limit is checked before writing the chunk that crosses it. At most
                        // 10,485,760 bytes ever reach disk, and the partial file is then deleted.
                        if (total > MaxFileSizeBytes)
                            throw new SkillFileTooLargeException(
                                $"File '{files[i].FileName}' exceeds the {MaxFileSizeBytes / (1024 * 1024)} MB per-file limit.");
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    }
                }

                var info = new FileInfo(targetPath);
                saved.Add(new SkillFileMetadata
                {
                    Name = fileName,
                    MimeType = files[i].ContentType ?? "application/octet-stream",
                    SizeBytes = info.Length,
                    UploadedAt = info.LastWriteTimeUtc,
                    IsExecutable = ExecutableExtensions.Contains(Path.GetExtension(fileName))
                });
            }
            foreach (var backup in backups)
            {
                try { File.Delete(backup.Backup); }
                catch { /* suppress — cleanup is best-effort */ }
            }
            return saved;
        }
        catch
        {
            // Best-effort cleanup of partial writes so a failed upload doesn't leave orphaned files.
            foreach (var path in written)
            {
                // Cleanup covers every file in this batch, including ones already completed, so a
                // failure leaves no new files. Files that existed before the batch are restored
                // below.
                try { if (File.Exists(path)) File.Delete(path); }
                catch { /* suppress — cleanup is best-effort */ }
            }
            for (var b = backups.Count - 1; b >= 0; b--)
            {
                try { File.Move(backups[b].Backup, backups[b].Path, overwrite: true); }
                catch { /* suppress — cleanup is best-effort */ }
            }
            throw;
        }
    }

    public Task<IReadOnlyList<SkillFileMetadata>> ListAsync(
        string skillDirectory,
        CancellationToken ct = default)
    {
        // A skill folder that has never received files lists as empty rather than as an error.
        if (!Directory.Exists(skillDirectory))
            return Task.FromResult<IReadOnlyList<SkillFileMetadata>>([]);

        var dir = new DirectoryInfo(skillDirectory);
        var results = dir.GetFiles()
            .Where(fi => !string.Equals(fi.Name, SkillDefinitionFileName, StringComparison.OrdinalIgnoreCase))
            .Select(fi => new SkillFileMetadata
            {
                Name = fi.Name,
                MimeType = SkillFileMimeTypes.ResolveByExtension(fi.Extension),
                SizeBytes = fi.Length,
                UploadedAt = fi.LastWriteTimeUtc,
                IsExecutable = ExecutableExtensions.Contains(fi.Extension)
            })
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return Task.FromResult<IReadOnlyList<SkillFileMetadata>>(results);
    }

    public Task<bool> DeleteAsync(
        string skillDirectory,
        string fileName,
        CancellationToken ct = default)
    {
        // Never let a reference-file delete touch the skill's own definition file.
        if (string.Equals(fileName?.Trim(), SkillDefinitionFileName, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(false);

        string sanitized;
        // Invalid names report "not deleted" instead of throwing, so a bad name looks the same as
        // a missing file.
        try { sanitized = SanitizeFileName(fileName ?? string.Empty); }
        catch (InvalidSkillFileNameException) { return Task.FromResult(false); }
        if (string.Equals(sanitized, SkillDefinitionFileName, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(false);

        // The lookup is case-insensitive, so deleting "Data.csv" also removes "data.csv".
        var path = FindExistingPath(skillDirectory, sanitized);

        if (path is null) return Task.FromResult(false);
        File.Delete(path);
        return Task.FromResult(true);
    }

    // ---------------------------------------------------------------
    // Private helpers
    // ---------------------------------------------------------------

    /// <summary>
    /// Returns the full path of the first existing file in <paramref name="dir"/> whose
    /// name matches <paramref name="fileName"/> case-insensitively, or <c>null</c> if none exists.
    /// </summary>
    private static string? FindExistingPath(string dir, string fileName)
    {
        if (!Directory.Exists(dir)) return null;
        return Directory.EnumerateFiles(dir)
            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Validates <paramref name="raw"/> (extension check, sanitisation, boundary guard) and
    /// returns the safe stored name — callers should call this before touching the
    /// filesystem so that a single rejected name can cancel the entire batch upload.
    /// </summary>
    private static string ValidateAndSanitizeFileName(string raw, string skillRoot)
    {
        var fileName = SanitizeFileName(raw);

        // This check runs on the sanitised name, so variants such as " skill.md" that trim down to
        // SKILL.md are also rejected.
        if (string.Equals(fileName, SkillDefinitionFileName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidSkillFileNameException(
                "'SKILL.md' is the skill's own definition file and cannot be uploaded as a reference file.");

        var extension = Path.GetExtension(fileName);
        if (!AllowedExtensions.Contains(extension))
            throw new DisallowedSkillFileExtensionException(
                $"File '{raw}' has extension '{extension}', which is not allowed. " +
                $"Allowed: document/data formats ({string.Join(", ", DocumentAndDataExtensions.Order())}) " +
                $"and script types ({string.Join(", ", ExecutableExtensions.Order())}).");

        // This is a second boundary check on the resolved path, in addition to the separator and
        // ".." rejection in SanitizeFileName. The file's parent directory must equal the root
        // exactly.
        var targetPath = Path.GetFullPath(Path.Combine(skillRoot, fileName));
        // The root is trimmed because GetDirectoryName never returns a trailing separator, so
        // "/x/skill/" must compare as "/x/skill".
        var normalizedRoot = skillRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (Path.GetDirectoryName(targetPath) != normalizedRoot)
            throw new InvalidSkillFileNameException(
                $"File name '{raw}' does not resolve inside the skill's own directory.");

        return fileName;
    }

    /// <summary>
    /// Sanitises a raw file name from an uploaded file:
    /// 1. Rejects paths containing separators (<c>/</c> or <c>\</c>) or
    ///    traversal sequences (<c>..</c>) — throws
    ///    <see cref="InvalidSkillFileNameException"/> so the upload is aborted with a clear error.
    /// 2. Strips control characters and OS-invalid characters.
    /// 3. Truncates to 200 characters.
    /// </summary>
    private static string SanitizeFileName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidSkillFileNameException("File name is empty.");

        // Reject any path separators or traversal sequences explicitly — security invariant.
        if (raw.Contains('/') || raw.Contains('\\') || raw.Contains(".."))
            throw new InvalidSkillFileNameException(
                $"File name '{raw}' contains a path separator or traversal sequence and was rejected.");

        // Strip control characters (U+0000–U+001F) and OS-invalid characters.
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            // Characters below ' ' (U+0000–U+001F) are dropped silently rather than rejected, so
            // "a\tb.txt" is stored as "ab.txt".
            if (c >= ' ' && Array.IndexOf(InvalidNameChars, c) < 0)
                sb.Append(c);
        }

        var result = sb.ToString().Trim();

        if (result.Length == 0)
            throw new InvalidSkillFileNameException($"File name '{raw}' contains no valid characters after sanitization.");

        // Truncate at 200 chars.
        return result.Length > 200 ? result[..200] : result;
    }
}
