/*
 * Exposes five file tools (reading, writing, single-occurrence editing, glob listing and regex
 * search) to an AI function-calling host, as AITool instances built from private methods. Each
 * tool validates its arguments, then passes every path through TryResolvePath. That method makes
 * the path absolute and, when the guardrails report allowed roots, rejects any path whose real
 * path lies outside them. Most failures come back as bracketed text markers instead of exceptions,
 * so the model sees the problem as a tool result. Output size is bounded by the limit constants.
 * Apart from the injected logger and guardrails, nothing is kept between calls.
 */
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Tools.Internal;

namespace Selravo.Core.Agent.Tools;

/// <summary>
/// Provides file-system tools: Read, Write, Edit, Glob, Grep.
/// Backed by System.IO / System.Text.RegularExpressions on .NET 10.
/// </summary>
public sealed class FileSystemToolProvider : IToolProvider
{
    /// <summary>
    /// Read returns this many lines when no limit is given, and any requested limit is clamped into
    /// the range 1 to MaxReadLimit.
    /// </summary>
    public const int DefaultReadLimit = 2000;
    public const int MaxReadLimit = 5000;
    /// <summary>
    /// Caps on paths listed by Glob and matching lines returned by Grep; GetTools also writes both
    /// values into the tool descriptions.
    /// </summary>
    public const int MaxGlobResults = 1000;
    public const int MaxGrepResults = 500;

    private readonly ILogger<FileSystemToolProvider> _logger;
    /// <summary>
    /// Supplies the allowed roots; TryResolvePath asks for them on every check and does not cache
    /// them here.
    /// </summary>
    private readonly AgentWorkspaceGuardrails _guardrails;

    public FileSystemToolProvider(
        ILogger<FileSystemToolProvider> logger,
        AgentWorkspaceGuardrails guardrails)
    {
        _logger = logger;
        _guardrails = guardrails;
    }

    public string Name => "FileSystemToolProvider";

    /// <summary>
    /// Because this is an iterator, every enumeration builds fresh AITool wrappers. The Name set
    /// here is what the model calls, and the Description attributes on each method's parameters
    /// describe its arguments.
    /// </summary>
    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(
            Read,
            new AIFunctionFactoryOptions
            {
                Name = "Read",
                Description =
                    "Read a file from the filesystem. Returns the contents with 1-indexed " +
                    "line numbers prefixed, cat -n style. On missing files returns a " +
                    "descriptive marker instead of throwing.",
            });

        yield return AIFunctionFactory.Create(
            Write,
            new AIFunctionFactoryOptions
            {
                Name = "Write",
                Description =
                    "Write contents to a file, overwriting if it exists. Creates parent "
                    + "directories if needed.",
            });

        yield return AIFunctionFactory.Create(
            Edit,
            new AIFunctionFactoryOptions
            {
                Name = "Edit",
                Description =
                    "Replace an exact string in a file with a new string. Fails if the old "
                    + "string is missing or not unique in the file.",
            });

        yield return AIFunctionFactory.Create(
            Glob,
            new AIFunctionFactoryOptions
            {
                Name = "Glob",
                Description =
                    "Find files by glob pattern. Returns paths sorted by modification "
                    + "time (newest first). Capped at " + MaxGlobResults + " results.",
            });

        yield return AIFunctionFactory.Create(
            Grep,
            new AIFunctionFactoryOptions
            {
                Name = "Grep",
                Description =
                    "Search for a regex pattern in files. Returns matching lines with "
                    + "file:line prefixes. Capped at " + MaxGrepResults + " results.",
            });
    }

    [Description("Read a file from the filesystem. Returns contents with 1-indexed line-number prefixes.")]
    private async Task<string> Read(
        [Description("Absolute path to the file.")] string filePath,
        [Description("Optional line number to start from (1-indexed).")] int? offset = null,
        [Description("Optional max number of lines to read. Default 2000, capped at 5000.")] int? limit = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return "[error] filePath is empty";
        }

        // The guard runs before the existence check, so a path outside the allowed roots gets the
        // denial text and never a not-found marker.
        if (!TryResolvePath(filePath, out var resolved, out var guardError))
        {
            return guardError;
        }

        if (!File.Exists(resolved))
        {
            return $"[file not found: {filePath}]";
        }

        _logger.LogDebug("Read: {Path} (offset: {Offset}, limit: {Limit})", resolved, offset, limit);

        string[] lines;
        try
        {
            // The whole file is loaded even when only a slice is returned, and the line
            // terminators are stripped from each entry.
            lines = await File.ReadAllLinesAsync(resolved, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Read failed: {Path}", resolved);
            return $"[error] failed to read {filePath}: {ex.Message}";
        }

        // Converts the 1-indexed offset to an array index: null becomes 1 and then index 0, zero
        // or a negative offset also gives index 0, and offset 10 gives index 9.
        var startIndex = Math.Max(0, (offset ?? 1) - 1);
        // An empty file also lands here with startIndex 0, and in that case a null offset prints
        // as blank in the message.
        if (startIndex >= lines.Length)
        {
            return $"[empty] offset {offset} is past end of file ({lines.Length} lines)";
        }

        // A limit of 0 becomes 1 and 9000 becomes 5000. For a 3000-line file with offset 2500 and
        // no limit, startIndex is 2499 and takeUntil is min(3000, 4499) = 3000.
        var effectiveLimit = Math.Clamp(limit ?? DefaultReadLimit, 1, MaxReadLimit);
        var takeUntil = Math.Min(lines.Length, startIndex + effectiveLimit);

        var sb = new StringBuilder();
        for (var i = startIndex; i < takeUntil; i++)
        {
            // Each line is printed as its 1-based number, a tab, then the text, so the numbers
            // match the offsets the caller passes back.
            sb.Append(i + 1).Append('\t').AppendLine(lines[i]);
        }

        // For a 6000-line file read with the defaults, takeUntil is 2000, so the trailer reports
        // 4000 more lines and suggests offset 2001.
        if (takeUntil < lines.Length)
        {
            sb.Append(
                $"[... {lines.Length - takeUntil} more lines not shown; call Read with offset {takeUntil + 1} to continue ...]");
        }

        return sb.ToString();
    }

    [Description("Write contents to a file, overwriting if it exists. Creates parent directories.")]
    private async Task<string> Write(
        [Description("Absolute path to the file.")] string filePath,
        [Description("Full file contents to write.")] string content,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return "[error] filePath is empty";
        }

        if (!TryResolvePath(filePath, out var resolved, out var guardError))
        {
            return guardError;
        }

        // The figure logged and reported is content.Length, a count of UTF-16 chars rather than of
        // encoded bytes.
        _logger.LogDebug("Write: {Path} ({Bytes} bytes)", resolved, content.Length);

        try
        {
            // GetDirectoryName gives null for a root path, and the check skips directory creation
            // then.
            var dir = Path.GetDirectoryName(resolved);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Any existing file is replaced entirely; WriteAllTextAsync without an encoding
            // argument writes UTF-8 with no BOM.
            await File.WriteAllTextAsync(resolved, content, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Write failed: {Path}", resolved);
            return $"[error] failed to write {filePath}: {ex.Message}";
        }

        return $"[wrote {content.Length} bytes to {filePath}]";
    }

    [Description("Replace an exact string in a file with a new string. Fails if the old string is not unique.")]
    private async Task<string> Edit(
        [Description("Absolute path to the file.")] string filePath,
        [Description("Exact text to replace. Must match exactly once in the file.")] string oldString,
        [Description("Replacement text.")] string newString,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return "[error] filePath is empty";
        }

        // An empty oldString is rejected here with its own message. CountOccurrences would return
        // 0 for it and give a misleading not-found error.
        if (oldString.Length == 0)
        {
            return "[error] oldString is empty";
        }

        if (!TryResolvePath(filePath, out var resolved, out var guardError))
        {
            return guardError;
        }

        if (!File.Exists(resolved))
        {
            return $"[file not found: {filePath}]";
        }

        _logger.LogDebug("Edit: {Path}", resolved);

        string content;
        try
        {
            // The text is read whole, with its line terminators kept, so oldString can span lines
            // and must match them exactly.
            content = await File.ReadAllTextAsync(resolved, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Edit read failed: {Path}", resolved);
            return $"[error] failed to read {filePath}: {ex.Message}";
        }

        // The count is ordinal and non-overlapping. For example, "aa" in "aaa" counts once,
        // because the search resumes after each hit.
        var occurrences = CountOccurrences(content, oldString);
        if (occurrences == 0)
        {
            return $"[error] oldString not found in {filePath}";
        }

        if (occurrences > 1)
        {
            return $"[error] oldString matches {occurrences} times in {filePath}; provide more context to make it unique";
        }

        // ReplaceFirst uses the same ordinal search, and exactly one occurrence has been
        // confirmed, so that single occurrence is the one replaced.
        var updated = ReplaceFirst(content, oldString, newString);

        try
        {
            await File.WriteAllTextAsync(resolved, updated, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Edit write failed: {Path}", resolved);
            return $"[error] failed to write {filePath}: {ex.Message}";
        }

        return $"[edited {filePath}]";
    }

    [Description("Find files by glob pattern. Returns paths sorted newest-first.")]
    private Task<string> Glob(
        [Description("Glob pattern, e.g. '**/*.cs' or 'src/**/*.ts'.")] string pattern,
        [Description("Optional root directory to search from. Defaults to process CWD.")] string? path = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return Task.FromResult("[error] pattern is empty");
        }

        // With no path, the process working directory is the root, and it must still pass the
        // guard.
        var root = path ?? Directory.GetCurrentDirectory();
        if (!TryResolvePath(root, out var resolvedRoot, out var guardError))
        {
            return Task.FromResult(guardError);
        }

        if (!Directory.Exists(resolvedRoot))
        {
            return Task.FromResult($"[directory not found: {root}]");
        }

        _logger.LogDebug("Glob: pattern={Pattern} root={Root}", pattern, resolvedRoot);

        Matcher matcher;
        try
        {
            matcher = new Matcher();
            matcher.AddInclude(pattern);
        }
        catch (Exception ex)
        {
            return Task.FromResult($"[error] invalid glob pattern: {ex.Message}");
        }

        PatternMatchingResult result;
        try
        {
            // DirectoryInfoWrapper adapts the real directory so the Matcher can walk it. Execute
            // evaluates the whole pattern at once and returns paths relative to the root.
            var wrapper = new DirectoryInfoWrapper(new DirectoryInfo(resolvedRoot));
            result = matcher.Execute(wrapper);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Glob execution failed: {Pattern} in {Root}", pattern, resolvedRoot);
            return Task.FromResult($"[error] glob failed: {ex.Message}");
        }

        if (!result.HasMatches)
        {
            return Task.FromResult("[no matches]");
        }

        // Matcher paths are relative to the root, so they are combined and normalized here. Files
        // outside the allowed roots or removed since matching are dropped before sorting by last
        // write time.
        var entries = result.Files
            .Select(m => Path.GetFullPath(Path.Combine(resolvedRoot, m.Path)))
            .Where(p => TryResolvePath(p, out _, out _))
            .Where(File.Exists)
            .Select(p => new FileInfo(p))
            .OrderByDescending(fi => fi.LastWriteTimeUtc)
            .Take(MaxGlobResults)
            .ToList();

        // Writes one absolute path per line, newest first.
        var sb = new StringBuilder();
        foreach (var fi in entries)
        {
            sb.AppendLine(fi.FullName);
        }

        // The truncation count uses the raw matcher total, so it may include files that the
        // filters above already removed.
        var totalMatches = result.Files.Count();
        // For example, 1200 raw matches list at most 1000 paths and report 200 more.
        if (totalMatches > MaxGlobResults)
        {
            sb.Append($"[... {totalMatches - MaxGlobResults} more results truncated ...]");
        }

        return Task.FromResult(sb.ToString());
    }

    [Description("Search for a regex pattern in files. Returns matching lines with file:line prefixes.")]
    private async Task<string> Grep(
        [Description("Regex pattern.")] string pattern,
        [Description("Optional file glob filter, e.g. '*.cs'.")] string? glob = null,
        [Description("Optional root directory. Defaults to process CWD.")] string? path = null,
        [Description("Case-insensitive matching.")] bool caseInsensitive = false,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return "[error] pattern is empty";
        }

        // A null path falls back to the process working directory, which is then guarded like any
        // other root.
        var root = path ?? Directory.GetCurrentDirectory();
        if (!TryResolvePath(root, out var resolvedRoot, out var guardError))
        {
            return guardError;
        }
        if (!Directory.Exists(resolvedRoot))
        {
            return $"[directory not found: {root}]";
        }
        _logger.LogDebug("Grep: pattern={Pattern} glob={Glob} root={Root} case-insensitive={Ci}",
            pattern, glob, resolvedRoot, caseInsensitive);

        Regex regex;
        try
        {
            // A malformed pattern throws from the Regex constructor, and that error is returned as
            // text by the catch below.
            var options = RegexOptions.Compiled;
            if (caseInsensitive)
            {
                options |= RegexOptions.IgnoreCase;
            }
            regex = new Regex(pattern, options);
        }
        catch (Exception ex)
        {
            return $"[error] invalid regex: {ex.Message}";
        }

        IEnumerable<string> filePaths;
        try
        {
            // With a glob, only files the Matcher finds under the root are searched, and each is
            // rebuilt into a full path and re-checked against the guard.
            if (!string.IsNullOrWhiteSpace(glob))
            {
                var matcher = new Matcher();
                matcher.AddInclude(glob);
                var wrapper = new DirectoryInfoWrapper(new DirectoryInfo(resolvedRoot));
                filePaths = matcher.Execute(wrapper).Files
                    .Select(m => Path.GetFullPath(Path.Combine(resolvedRoot, m.Path)))
                    .Where(p => TryResolvePath(p, out _, out _));
            }
            else
            {
                // AttributesToSkip = 0 includes hidden and system files, IgnoreInaccessible skips
                // directories that deny access, and the guard filter is deferred until the loop
                // pulls each path.
                filePaths = Directory.EnumerateFiles(
                    resolvedRoot, "*", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = 0,
                        MatchType = MatchType.Win32,
                    })
                    .Where(p => TryResolvePath(p, out _, out _));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Grep file enumeration failed: {Root}", resolvedRoot);
            return $"[error] enumerate files failed: {ex.Message}";
        }

        var sb = new StringBuilder();
        var resultsCount = 0;
        var truncated = false;

        foreach (var file in filePaths)
        {
            // Cancellation ends the loop with partial results instead of throwing. A cancellation
            // raised inside ReadAllLinesAsync is caught below, and the next pass stops here.
            if (ct.IsCancellationRequested)
            {
                break;
            }
            // The truncated flag is set only when another file or line remains after the cap is
            // reached. A 500th match on the very last line leaves the flag false.
            if (resultsCount >= MaxGrepResults)
            {
                truncated = true;
                break;
            }

            // A listed file can vanish before it is read, so it is skipped quietly.
            if (!File.Exists(file))
            {
                continue;
            }

            string[] lines;
            try
            {
                lines = await File.ReadAllLinesAsync(file, ct);
            }
            catch
            {
                // Unreadable or binary; skip rather than fail the whole grep.
                continue;
            }

            for (var ln = 0; ln < lines.Length; ln++)
            {
                if (resultsCount >= MaxGrepResults)
                {
                    truncated = true;
                    break;
                }
                if (regex.IsMatch(lines[ln]))
                {
                    // Each result line is the path, a colon, the 1-based line number, another
                    // colon, then the original line text.
                    sb.Append(file).Append(':').Append(ln + 1).Append(':').AppendLine(lines[ln]);
                    resultsCount++;
                }
            }
        }

        // This also covers a search cancelled before any match was found.
        if (resultsCount == 0)
        {
            return "[no matches]";
        }

        if (truncated)
        {
            sb.Append($"[... results truncated at {MaxGrepResults} matches ...]");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns true with an absolute path, or false with the ready-made marker text that callers
    /// return unchanged. Only InvalidOperationException from ResolveAllowedRoots is turned into a
    /// marker.
    /// </summary>
    private bool TryResolvePath(string input, out string resolved, out string error)
    {
        try
        {
            resolved = Path.GetFullPath(input);
        }
        catch (Exception ex)
        {
            resolved = string.Empty;
            error = "[error] invalid path '" + input + "': " + ex.Message;
            return false;
        }

        IReadOnlyList<string> roots;
        try
        {
            roots = _guardrails.ResolveAllowedRoots();
        }
        catch (InvalidOperationException ex)
        {
            error = "[error] " + ex.Message;
            return false;
        }

        // An empty root list means no restriction, so any path that resolves is accepted.
        if (roots.Count > 0)
        {
            // The containment check uses the path returned by ResolveRealPath rather than the
            // plain full path, while callers still receive the plain full path in resolved.
            var target = AgentWorkspaceGuardrails.ResolveRealPath(resolved);
            if (!AgentWorkspaceGuardrails.IsWithinAnyRoot(target, roots))
            {
                error = AgentWorkspaceGuardrails.DenialMessage(input, roots);
                return false;
            }
        }

        error = string.Empty;
        return true;
    }

    private static int CountOccurrences(string haystack, string needle)
    {
        // The length check skips the search when the needle cannot fit; for example, a 5-char
        // needle in a 3-char text returns 0.
        if (string.IsNullOrEmpty(needle) || haystack.Length < needle.Length)
        {
            return 0;
        }
        var count = 0;
        var index = 0;
        while ((index = haystack.IndexOf(needle, index, StringComparison.Ordinal)) != -1)
        {
            count++;
            // Advancing by the needle length stops overlapping hits from being counted.
            index += needle.Length;
        }
        return count;
    }

    /// <summary>
    /// Splices the replacement in at the first ordinal match and returns the input unchanged if
    /// there is none. For example, "a-b-c" with "-" replaced by "+" becomes "a+b-c".
    /// </summary>
    private static string ReplaceFirst(string haystack, string needle, string replacement)
    {
        var index = haystack.IndexOf(needle, StringComparison.Ordinal);
        if (index < 0) return haystack;
        return string.Concat(
            haystack.AsSpan(0, index),
            replacement.AsSpan(),
            haystack.AsSpan(index + needle.Length));
    }
}
