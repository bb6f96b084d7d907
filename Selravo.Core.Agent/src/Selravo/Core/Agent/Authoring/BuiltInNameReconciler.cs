using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Agent.Authoring;

/// <summary>
/// Keeps a user-defined agent or skill from sharing a name with one that ships
/// with the running version.
///
/// <para>Built-in entries win by name wherever a name repeats, so a user file that
/// still uses a shipped name is quietly shadowed: its content never takes effect and
/// nothing plainly explains why.</para>
///
/// <para>Only the name and folder are changed. A clashing user agent file or skill
/// folder moves to the lowest <c>&lt;name&gt;-N</c> that is not already taken. When
/// it cannot be renamed, its path is returned so the loaders skip it, and a rename
/// that did not land is never reported as one that did.</para>
/// </summary>
internal sealed partial class BuiltInNameReconciler
{
    /// <summary>The component name written into the log lines.</summary>
    private const string Component = "Gage";

    /// <summary>
    /// The exclusive upper bound on the <c>-N</c> suffix tried. Past this point a
    /// file is skipped rather than loaded with a name it would share with a built-in.
    /// </summary>
    private const int MaxNumber = 1000;

    private readonly ILogger _logger;
    private readonly IReconcileStorage _storage;

    /// <summary>
    /// The paths and failure reasons already reported by this instance, so a failing
    /// path costs one line rather than a line on every call. Keying on the reason as
    /// well as the path means a path whose failure changes is reported afresh.
    /// </summary>
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    public BuiltInNameReconciler(ILogger logger, IReconcileStorage? storage = null)
    {
        _logger = logger;
        _storage = storage ?? new FileSystemReconcileStorage();
    }

    /// <summary>True the first time this path and cause are reported.</summary>
    private bool FirstReport(string path, string reason) =>
        _reported.Add($"{path}\n{reason}");

    /// <summary>
    /// Whether a failure is of the kind a locked or read-only folder produces, as
    /// opposed to one the rename itself raised. Both skip the file, but only this one
    /// says to check the folder; the message is shared by the per-file agent and
    /// whole-folder skill renames.
    /// </summary>
    private static bool LooksLikeTheFolder(Exception ex) =>
        ex is IOException or UnauthorizedAccessException;

    /// <summary>
    /// Renames user agents whose name matches a built-in agent's, and returns the
    /// paths that could not be fixed and so must be skipped this load.
    /// </summary>
    public IReadOnlySet<string> ReconcileAgents(IReadOnlyList<string> directories)
    {
        var skip = new HashSet<string>(StringComparer.Ordinal);
        // With fewer than two directories there is no built-in directory to clash with, so nothing
        // is renamed or skipped.
        if (directories.Count < 2)
        {
            return skip;
        }

        // The last directory is the user's; every earlier one is treated as built-in unless it
        // resolves to the same path.
        var userDirectory = directories[^1];
        if (!Directory.Exists(userDirectory))
        {
            return skip;
        }

        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var builtIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in directories)
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }

            foreach (var file in Directory.GetFiles(directory, "*.md"))
            {
                // Both the file stem and the parsed name count as taken, so a new name cannot land
                // on an existing file or on another agent's declared name.
                taken.Add(Path.GetFileNameWithoutExtension(file));
                var name = TryReadAgentName(file);
                if (name is not null)
                {
                    taken.Add(name);
                    // A user agent's own name must not become a built-in one, or every user agent
                    // would clash with itself.
                    if (!SameDirectory(directory, userDirectory))
                    {
                        builtIn.Add(name);
                    }
                }
            }
        }

        // Ordered so that, when several files clash, each run gives them the same numbers in the
        // same order.
        foreach (var file in Directory.GetFiles(userDirectory, "*.md")
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var name = TryReadAgentName(file);
            // Unreadable or nameless files are left to the loader; only a parsed name matching a
            // built-in one is acted on.
            if (name is null || !builtIn.Contains(name))
            {
                continue;
            }

            var newName = NextFreeName(name, taken);
            if (newName is null)
            {
                skip.Add(file);
                if (FirstReport(file, "no free name"))
                {
                    _logger.LogWarning(
                        "{Component} could not rename the user agent '{Name}' to resolve its clash with the built-in agent of the same name that this version ships (every name of the form name-N is taken), so it is NOT loaded. Rename or delete {Path}.",
                        Component, name, file);
                }
                continue;
            }

            var newPath = Path.Combine(Path.GetDirectoryName(file)!, newName + ".md");
            try
            {
                RenameAgentFile(file, newPath, newName);
            }
            catch (Exception ex)
            {
                skip.Add(file);
                // A repeat of the same path and reason is still skipped, just without another log
                // line.
                if (!FirstReport(file, ex.Message))
                {
                    continue;
                }
                if (LooksLikeTheFolder(ex))
                {
                    _logger.LogWarning(
                        "{Component} could not rename the user agent '{Name}' to resolve its clash with the built-in agent of the same name that this version ships ({Reason}), so it is NOT loaded. Rename or delete {Path}; the folder may be read-only.",
                        Component, name, ex.Message, file);
                }
                else
                {
                    _logger.LogWarning(
                        "{Component} could not rename the user agent '{Name}' to resolve its clash with the built-in agent of the same name that this version ships ({Reason}), so it is NOT loaded. Rename or delete {Path}.",
                        Component, name, ex.Message, file);
                }
                continue;
            }

            // Recorded at once so the next clash in this loop cannot be given the same number.
            taken.Add(newName);
            _logger.LogWarning(
                "{Component} renamed the user agent '{OldName}' to '{NewName}' because this version ships a built-in agent with the same name, and built-in agents cannot be overridden. It moved from {OldPath} to {NewPath}. Review it, and delete it if the built-in now covers what it did.",
                Component, name, newName, file, newPath);
        }

        return skip;
    }

    /// <summary>
    /// Renames user skills whose name matches a built-in skill's, and returns the
    /// skill folders that could not be fixed and so must be skipped this load.
    /// </summary>
    public IReadOnlySet<string> ReconcileSkills(IReadOnlyList<string> directories)
    {
        var skip = new HashSet<string>(StringComparer.Ordinal);
        if (directories.Count < 2)
        {
            return skip;
        }

        var userDirectory = directories[^1];
        if (!Directory.Exists(userDirectory))
        {
            return skip;
        }

        // A skill is its folder, so names are judged by folder name.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var builtIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in directories)
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }

            foreach (var skillDir in Directory.GetDirectories(directory))
            {
                var name = Path.GetFileName(skillDir);
                taken.Add(name);
                // Only a folder that holds a SKILL.md counts as a built-in skill; other built-in
                // folders just reserve their names.
                if (!SameDirectory(directory, userDirectory)
                    && File.Exists(Path.Combine(skillDir, "SKILL.md")))
                {
                    builtIn.Add(name);
                }
            }
        }

        foreach (var skillDir in Directory.GetDirectories(userDirectory)
                     .OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(skillDir);
            // A user folder without SKILL.md is not a skill, so it is left alone even when its
            // name matches.
            if (!builtIn.Contains(name) || !File.Exists(Path.Combine(skillDir, "SKILL.md")))
            {
                continue;
            }

            // Taken is checked up front because MoveDirectory raises rather than
            // replacing an existing target, so a folder that already carries a proposed
            // name cannot be merged into.
            var newName = NextFreeName(name, taken);
            if (newName is null)
            {
                skip.Add(skillDir);
                if (FirstReport(skillDir, "no free name"))
                {
                    _logger.LogWarning(
                        "{Component} could not rename the user skill '{Name}' to resolve its clash with the built-in skill of the same name that this version ships (every name of the form name-N is taken), so it is NOT loaded. Rename or delete {Path}.",
                        Component, name, skillDir);
                }
                continue;
            }

            var newPath = Path.Combine(userDirectory, newName);
            try
            {
                _storage.MoveDirectory(skillDir, newPath);
            }
            catch (Exception ex)
            {
                skip.Add(skillDir);
                if (!FirstReport(skillDir, ex.Message))
                {
                    continue;
                }
                if (LooksLikeTheFolder(ex))
                {
                    _logger.LogWarning(
                        "{Component} could not rename the user skill '{Name}' to resolve its clash with the built-in skill of the same name that this version ships ({Reason}), so it is NOT loaded. Rename or delete {Path}; the folder may be read-only.",
                        Component, name, ex.Message, skillDir);
                }
                else
                {
                    _logger.LogWarning(
                        "{Component} could not rename the user skill '{Name}' to resolve its clash with the built-in skill of the same name that this version ships ({Reason}), so it is NOT loaded. Rename or delete {Path}.",
                        Component, name, ex.Message, skillDir);
                }
                continue;
            }

            taken.Add(newName);
            _logger.LogWarning(
                "{Component} renamed the user skill '{OldName}' to '{NewName}' because this version ships a built-in skill with the same name, and built-in skills cannot be overridden. It moved from {OldPath} to {NewPath}. Review it, and delete it if the built-in now covers what it did.",
                Component, name, newName, skillDir, newPath);
        }

        return skip;
    }

    /// <summary>
    /// Writes an agent file under its new name and only then removes the old one, so
    /// a failure part way leaves the old file in place; when the old file cannot be
    /// removed, the new one is removed again. The name checked is the one the parser
    /// resolves from the rewritten content.
    /// </summary>
    private void RenameAgentFile(string oldPath, string newPath, string newName)
    {
        var original = File.ReadAllText(oldPath);
        // The file has to carry the name the loader will resolve, or it would load
        // under the old name anyway.
        var content = ReplaceFrontmatterName(original, newName) ?? original;
        // Parsing the rewritten text checks the whole round trip, for example a file with no
        // frontmatter, where the content is unchanged and still parses to the old name.
        if (!string.Equals(Agents.AgentParser.ParseMetadataFromContent(content, newPath)?.Name,
                newName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("its name could not be rewritten in the frontmatter");
        }

        // Creating before deleting means at least one copy always exists; the create fails rather
        // than overwriting if newPath appeared meanwhile.
        _storage.CreateNewFile(newPath, content);
        try
        {
            _storage.DeleteFile(oldPath);
        }
        catch
        {
            // Cleanup errors are swallowed so the caller sees the original delete failure, and the
            // old file remains the only copy.
            try { _storage.DeleteFile(newPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// The document with its frontmatter <c>name</c> set to <paramref name="newName"/>,
    /// leaving everything else untouched; <c>null</c> when the document has no
    /// frontmatter or no <c>name</c> key to change. Line endings and comments are
    /// kept, and only the first line starting with <c>name:</c> is rewritten.
    /// </summary>
    internal static string? ReplaceFrontmatterName(string content, string newName)
    {
        // Leading whitespace before the opening fence is kept verbatim and not counted as content.
        var indent = content.Length - content.TrimStart().Length;
        var leading = content[..indent];
        var body = content[indent..];
        if (!body.StartsWith("---", StringComparison.Ordinal))
        {
            return null;
        }

        // The name line is searched only after the opening fence line, so "---" itself is never
        // matched.
        var start = body.IndexOf('\n') + 1;
        if (start == 0)
        {
            return null;
        }

        // The closing fence must start a line; with no closing fence there is no frontmatter block
        // to edit.
        var end = body.IndexOf("\n---", start, StringComparison.Ordinal);
        if (end < 0)
        {
            return null;
        }

        var block = body[start..end];
        var match = NameKeyLine().Match(block);
        if (!match.Success)
        {
            return null;
        }

        // Only the matched "name:" line is swapped; the text before and after it, including any
        // "\r", is kept byte for byte.
        var changed = block[..match.Index] + "name: " + newName + block[(match.Index + match.Length)..];
        return leading + body[..start] + changed + body[end..];
    }

    /// <summary>Whether two paths name the same directory, whatever their spelling.</summary>
    private static bool SameDirectory(string first, string second) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// The lowest <c>name-N</c> not already in use, in lower case so a later collision
    /// still matches case-insensitively.
    /// </summary>
    private static string? NextFreeName(string name, HashSet<string> taken)
    {
        // For example, "My Agent!" becomes "my-agent", and the first candidate tried is
        // "my-agent-2".
        var slug = NonNameCharacters().Replace(name.ToLowerInvariant(), "-").Trim('-');
        // A name made only of other characters leaves no slug, so the entry is skipped instead of
        // being named "-2".
        if (slug.Length == 0)
        {
            return null;
        }

        // Numbering starts at 2, which reads as the second of that name; at most 998 candidates
        // are tried.
        for (var n = 2; n < MaxNumber; n++)
        {
            var candidate = $"{slug}-{n}";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>The agent file's name, or null when the file cannot be read or carries no name.</summary>
    private static string? TryReadAgentName(string file)
    {
        try
        {
            return Agents.AgentParser.ParseMetadata(file)?.Name;
        }
        catch
        {
            return null;
        }
    }

    [GeneratedRegex(@"^name:[^\r\n]*", RegexOptions.Multiline)]
    private static partial Regex NameKeyLine();

    /// <summary>
    /// The input is lower-cased first, so only lower-case letters need to be listed.
    /// </summary>
    [GeneratedRegex(@"[^a-z0-9-]+")]
    private static partial Regex NonNameCharacters();
}
