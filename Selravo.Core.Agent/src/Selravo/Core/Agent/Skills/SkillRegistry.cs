/*
 * Keeps an in-memory index of the skills found as subdirectories of the configured skill
 * directories, keyed by name without regard to case. Each scan first runs the built-in name
 * reconciler under a lock and skips the directory paths it reports as unresolved. Entries start as
 * metadata only. LoadSkill swaps in the full manifest with its body on first request, and Reload
 * clears and rebuilds the index.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Authoring;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Skills;

public class SkillRegistry : ISkillRegistry
{
    private const string Component = "Gage";

    /// <summary>
    /// When two directories hold a skill with the same name, the one scanned later overwrites the
    /// earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, SkillManifest> _index = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _directories;
    private readonly ILogger<SkillRegistry> _logger;
    private readonly BuiltInNameReconciler _reconciler;
    private readonly object _reconcileLock = new();

    public SkillRegistry(AgentOptions options, ILogger<SkillRegistry> logger) : this(options, logger, storage: null)
    {
    }

    internal SkillRegistry(AgentOptions options, ILogger<SkillRegistry> logger, IReconcileStorage? storage)
    {
        _directories = options.SkillDirectories;
        _logger = logger;
        _reconciler = new BuiltInNameReconciler(logger, storage);
        ScanDirectories(Reconcile());
    }

    public IEnumerable<SkillManifest> GetAvailableSkills() => _index.Values;

    /// <summary>
    /// Keeps skills where any space-separated term appears in the name or description, ranked by
    /// how many terms appear in the name. For example, the query "git commit" puts git-commit (2)
    /// before commit-helper (1). A blank query returns everything unsorted.
    /// </summary>
    public IEnumerable<SkillManifest> SearchSkills(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return _index.Values;

        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _index.Values
            .Where(s => terms.Any(t =>
                s.Name.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                s.Description.Contains(t, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(s => terms.Count(t => s.Name.Contains(t, StringComparison.OrdinalIgnoreCase)));
    }

    public SkillManifest? LoadSkill(string skillName)
    {
        if (!_index.TryGetValue(skillName, out var manifest))
            return null;

        // Already loaded with body
        if (manifest.Body is not null)
            return manifest;

        // Load full content
        var full = SkillParser.ParseFull(manifest.DirectoryPath);
        // ParseFull returns null when SKILL.md is gone or has lost its frontmatter since indexing,
        // and the metadata-only entry then stays in the index.
        if (full is null)
            return null;

        // Keep the classification made when the skill was indexed.
        full = full with { IsUserDefined = manifest.IsUserDefined };

        // Update the index with the full manifest
        _index[skillName] = full;
        return full;
    }

    public void Reload()
    {
        // Reconciliation runs before the old index is cleared, so its unresolved set is ready for
        // the rescan.
        var unresolved = Reconcile();
        _index.Clear();
        ScanDirectories(unresolved);
    }

    private IReadOnlySet<string> Reconcile()
    {
        lock (_reconcileLock)
            return _reconciler.ReconcileSkills(_directories);
    }

    private void ScanDirectories(IReadOnlySet<string> unresolved)
    {
        // Only skills from the last listed directory are marked user-defined; directories that do
        // not exist are logged and skipped.
        var userDirectory = _directories.LastOrDefault();

        foreach (var dir in _directories)
        {
            if (!Directory.Exists(dir))
            {
                _logger.LogDebug("{Component} skill directory not found, skipping: {Path}", Component, dir);
                continue;
            }

            foreach (var skillDir in Directory.GetDirectories(dir))
            {
                if (unresolved.Contains(skillDir))
                    continue;

                SkillManifest? manifest;
                // A failure reading one skill is logged and skipped, so the rest of the directory
                // still gets indexed.
                try
                {
                    manifest = SkillParser.ParseMetadata(skillDir);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Component} could not read skill header, skipping: {Path}", Component, skillDir);
                    continue;
                }
                if (manifest is not null)
                {
                    _index[manifest.Name] = manifest with { IsUserDefined = dir == userDirectory };
                    _logger.LogDebug("{Component} indexed skill '{Name}' - {Description}", Component, manifest.Name, manifest.Description);
                }
            }
        }

        _logger.LogInformation("{Component} skill registry loaded {Count} skills", Component, _index.Count);
    }
}
