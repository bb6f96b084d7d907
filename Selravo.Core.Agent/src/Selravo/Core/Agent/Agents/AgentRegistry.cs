/*
 * Builds a case-insensitive name index of agent manifests from the *.md files in each configured
 * directory. The constructor and Reload first run the built-in name reconciler, and the set of
 * file paths it returns is skipped during the scan. Directories are scanned in order, so a later
 * directory overwrites an earlier entry of the same name, and only entries from the last directory
 * are marked user-defined. The index starts with metadata-only manifests; LoadAgent parses a file
 * fully on first request and caches the result.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Authoring;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Discovers agent definitions from the configured agent roots and exposes them as a name index.
/// </summary>
public class AgentRegistry : IAgentRegistry
{
    private const string Component = "Gage";
    /// <summary>
    /// Lookups ignore case, so "Writer" and "writer" resolve to the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentManifest> _index = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _directories;
    private readonly ILogger<AgentRegistry> _logger;
    private readonly BuiltInNameReconciler _reconciler;
    private readonly object _reconcileLock = new();

    public AgentRegistry(AgentOptions options, ILogger<AgentRegistry> logger)
        : this(options, logger, storage: null)
    {
    }

    /// <summary>
    /// <paramref name="storage"/> injects the built-in-name store. Null (the default for the
    /// constructor above) wires the production store.
    /// </summary>
    internal AgentRegistry(AgentOptions options, ILogger<AgentRegistry> logger, IReconcileStorage? storage)
    {
        _directories = options.AgentDirectories;
        _logger = logger;
        _reconciler = new BuiltInNameReconciler(logger, storage);
        // Reconciliation has to run before the scan because the scan needs the set of unresolved
        // paths it returns.
        ScanDirectories(Reconcile());
    }

    public IEnumerable<AgentManifest> GetAvailableAgents() => _index.Values.InDisplayOrder();

    public AgentManifest? GetAgent(string agentName)
        => _index.GetValueOrDefault(agentName);

    /// <summary>
    /// A null Body marks an entry as metadata-only; the full parse replaces that entry so later
    /// calls return the cached body.
    /// </summary>
    public AgentManifest? LoadAgent(string agentName)
    {
        if (!_index.TryGetValue(agentName, out var manifest))
            return null;

        if (manifest.Body != null)
            return manifest;

        var full = AgentParser.ParseFull(manifest.FilePath);
        // If the file has vanished or lost its frontmatter, null is returned and the metadata
        // entry stays as it was.
        if (full == null) return null;

        // ParseFull does not know which directory the file came from, so the flag is copied across
        // from the indexed entry.
        full = full with { IsUserDefined = manifest.IsUserDefined };
        _index[agentName] = full;
        return full;
    }

    public void Reload()
    {
        // Reconciliation runs before the index is cleared, so the old entries stay readable while
        // it works.
        var unresolved = Reconcile();
        _index.Clear();
        ScanDirectories(unresolved);
    }

    private IReadOnlySet<string> Reconcile()
    {
        // The lock keeps concurrent Reload calls and construction from reconciling at the same
        // time.
        lock (_reconcileLock)
        {
            return _reconciler.ReconcileAgents(_directories);
        }
    }

    private void ScanDirectories(IReadOnlySet<string> unresolved)
    {
        // The last root wins collisions: it is the user's folder.
        var userDir = _directories.LastOrDefault();
        foreach (var directory in _directories)
        {
            if (!Directory.Exists(directory))
            {
                _logger.LogDebug("{Component} directory not found, skipping: {Path}", Component, directory);
                continue;
            }

            foreach (var file in Directory.GetFiles(directory, "*.md"))
            {
                // Unresolved collisions are excluded: listing one would make the invoke route and
                // the agent-create uniqueness check treat a name with no working file as live.
                if (unresolved.Contains(file))
                    continue;

                AgentManifest? manifest;
                try
                {
                    // Bad YAML or an invalid mcpServers entry throws, so one broken file is logged
                    // and skipped rather than aborting the scan.
                    manifest = AgentParser.ParseMetadata(file);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Component} could not read agent header, skipping: {Path}", Component, file);
                    continue;
                }
                if (manifest != null)
                {
                    // The ordinal path comparison marks an agent as user-defined only when it is
                    // found in the last directory.
                    _index[manifest.Name] = manifest with { IsUserDefined = directory == userDir };
                    _logger.LogDebug("{Component} indexed '{Name}' - {Description}", Component, manifest.Name, manifest.Description);
                }
            }
        }
        _logger.LogInformation("{Component} registry loaded {Count} agents", Component, _index.Count);
    }
}
