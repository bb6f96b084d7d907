using Selravo.Atlas.Application.Git;
using Selravo.Atlas.Application.Libraries;
using Microsoft.Extensions.Logging;

namespace Selravo.Atlas.Infrastructure.Git;

/// <summary>
/// Idempotent first-run git provisioning for the Atlas service. An existing repository is never
/// re-initialized or re-committed destructively.
/// </summary>
public static class AtlasStartupGit
{
    /// <summary>
    /// The bundled libraries seeded at startup are <b>embedded in the Atlas assembly</b> under the
    /// names <see cref="SystemLibraries.EmbeddedFileNames"/> declares, so the seed list shares its single
    /// source of truth with every other consumer of that list.
    /// </summary>
    private static readonly IReadOnlyList<string> EmbeddedMandatoryLibraries = SystemLibraries.EmbeddedFileNames;

    /// <summary>
    /// A missing resource throws, and that exception comes through EnsureRepositoryAsync, so
    /// startup stops.
    /// </summary>
    private static byte[] ReadEmbeddedLibrary(string resourceName)
    {
        var assembly = typeof(AtlasStartupGit).Assembly;
        using var resource = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded mandatory library '{resourceName}' is missing from the assembly. It must be " +
                $"packed as an <EmbeddedResource> with LogicalName=\"{resourceName}\" (issue #1191).");

        using var buffer = new MemoryStream();
        resource.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Ensures the institutional git repository exists at <paramref name="rootPath"/>,
    /// initializing and committing existing content on first run. Stale
    /// .<c>git</c> folders left inside domain directories are detected and
    /// warned about, but never repaired or removed. Bundled system
    /// libraries are seeded from the resources embedded in the assembly.
    /// <para>After provisioning, a <c>LibGit2Sharp</c> native probe verifies that
    /// libgit2 is loadable and functional. A failure <b>aborts startup with a clear cause</b>
    /// unless a caller passes <paramref name="abortOnProbeFailure"/> = false, in which case
    /// the failure is logged as a warning.</para>
    /// </summary>
    public static async Task EnsureRepositoryAsync(
        string rootPath,
        IGitService git,
        ILogger logger,
        CancellationToken ct = default,
        Func<string, LibGit2ProbeResult>? probe = null,
        bool abortOnProbeFailure = true)
    {
        // Warn about orphaned .git folders inside domains. A domain is a
        // subfolder of rootPath's domains directory; each may carry its own
        // legacy .git which is now inert.
        var domainsPath = Path.Combine(rootPath, "domains");
        // This scan only logs; it never changes or deletes a domain directory.
        if (Directory.Exists(domainsPath))
        {
            foreach (var domainDir in Directory.GetDirectories(domainsPath))
            {
                var dotGit = Path.Combine(domainDir, ".git");
                if (Directory.Exists(dotGit))
                {
                    logger.LogWarning(
                        "Found orphaned .git folder in domain {Domain}. Consider removing: {Path}",
                        Path.GetFileName(domainDir),
                        dotGit);
                }
            }
        }

        // Seed the bundled libraries BEFORE git init / staging, so the freshly written .tbase files are
        // committed with the rest of the workspace on first boot.
        var librariesPath = Path.Combine(rootPath, "libraries");
        Directory.CreateDirectory(librariesPath);

        // Seed the bundled system libraries from the bytes compiled into this assembly. A missing
        // embedded library fails startup.
        foreach (var fileName in EmbeddedMandatoryLibraries)
        {
            var bytes = ReadEmbeddedLibrary(fileName);
            var destination = Path.Combine(librariesPath, fileName);

            // A file that already has the shipped bytes is not rewritten, so a restart leaves no
            // change for git to commit.
            if (!File.Exists(destination))
            {
                File.WriteAllBytes(destination, bytes);
                logger.LogInformation("Seeded mandatory library: {File}", fileName);
            }
            else if (!bytes.AsSpan().SequenceEqual(File.ReadAllBytes(destination)))
            {
                // A pre-existing library (mounted volume or checked-out workspace) holds different
                // content: the shipped library is authoritative, so replace it.
                File.WriteAllBytes(destination, bytes);
                // The replacement counts as a working-tree change, and the auto-commit below picks
                // it up on an existing repository.
                logger.LogInformation("Upgraded stale mandatory library to shipped version: {File}", fileName);
            }
        }

        // Entries are written before staging, so these files are never part of the initial import.
        EnsureGitIgnoreEntries(
            rootPath,
            "compiled-worlds.json",
            "compiled-worlds.json.tmp-*",
            "draft-sessions.json",
            "draft-sessions.json.tmp-*",
            "/.worktrees/",
            // COMPATIBILITY (#1434): agent and Skill instances now serialize under .selravo/; the old
            // checkout-root locations are ignored.
            "/agents/",
            "/skills/",
            "/views/"
        );

        var repoExists = await git.IsRepositoryAsync(rootPath, ct);

        if (!repoExists)
        {
            logger.LogInformation("Initializing Git repository at {Path}", rootPath);
            await git.InitAsync(rootPath, ct);

            // Name the initial branch explicitly rather than inheriting the host's
            // init.defaultBranch (#2058).
            await git.RenameBranchAsync(rootPath, "main", ct);
        }

        // Automatic garbage collection is disabled (`gc.auto=0`, #2132) so no background sweep
        // removes history.
        await git.SetConfigAsync(rootPath, "gc.auto", "0", ct);

        // Line endings are low-level: bytes committed are bytes checked out on this host (#2216).
        await git.SetConfigAsync(rootPath, "core.autocrlf", "false", ct);

        // On a fresh repository everything is committed as the initial import. An existing checkout only
        // has its non-deleted changes committed.
        if (!repoExists)
        {
            await git.StageAllAsync(rootPath, ct);
            await git.CommitAsync(rootPath, "Initial import", "atlas-api <atlas@atlas.local>", ct);
            logger.LogInformation("Created initial commit with existing content");
        }
        else
        {
            // Root-level agents/ and skills/ are a compatibility namespace superseded by .selravo/;
            // they are untracked, never restored.
            await git.UntrackIfTrackedAsync(rootPath, "agents", ct);
            // The return values are ignored because these folders are not added to
            // relocatedPrefixes, unlike the three below.
            await git.UntrackIfTrackedAsync(rootPath, "skills", ct);

            // sessions/, threads/, and exports/ are relocated off the content tree (#1441); a path
            // untracked here is not read as lost content below.
            var relocatedPrefixes = new List<string>();
            foreach (var folder in new[] { "sessions", "threads", "exports" })
            {
                // Only a folder that was actually untracked is added, and its trailing slash stops
                // a prefix like "sessions" from also matching "sessions-old".
                if (await git.UntrackIfTrackedAsync(rootPath, folder, ct))
                {
                    relocatedPrefixes.Add(folder + "/");
                }
            }

            var status = await git.GetStatusAsync(rootPath, ct);
            if (status.HasChanges)
            {
                // SURFACE absences, never repair them. A tracked file missing from the
                // working tree is a real gap to investigate; startup names the divergence and leaves the
                // working tree exactly as it is.
                var absent = status.Files
                    .Where(f => f.State == GitFileState.Deleted
                        && !File.Exists(Path.Combine(rootPath, f.Path))
                        && !Directory.Exists(Path.Combine(rootPath, f.Path))
                        && !relocatedPrefixes.Any(p => f.Path.StartsWith(p, StringComparison.Ordinal)))
                    .Select(f => f.Path)
                    .ToList();

                if (absent.Count > 0)
                {
                    logger.LogError(
                        "{Count} tracked file(s) are missing from the working tree at {Path}; the startup " +
                        "auto-commit is NOT committing these deletions (issue #1695). Restore the files " +
                        "(e.g. `git checkout -- <path>`) or remove the content through the API if the " +
                        "removal is intended. Missing: {Files}",
                        absent.Count,
                        rootPath,
                        string.Join(", ", absent.Take(20)) + (absent.Count > 20 ? ", …" : ""));
                }

                // Absent content is never committed, but the rest of the changes still are: deletions
                // are left out of the staging.
                if (status.Files.Count > absent.Count)
                {
                    logger.LogInformation(
                        "Committing uncommitted changes in {Path}", rootPath);
                    await git.StageAllExceptDeletionsAsync(rootPath, ct);
                    await git.CommitAsync(
                        rootPath, "Auto-commit: seed data", "atlas-api <atlas@atlas.local>", ct);
                    logger.LogInformation("Committed seed data");
                }
            }
        }

        // ── LibGit2Sharp native probe ──
        // Run once at startup, after the repository is provisioned.
        RunProbe(rootPath, logger, probe, abortOnProbeFailure);
    }

    /// <summary>
    /// Append any missing entries to the repository <c>.gitignore</c>, creating the file when
    /// absent. Addition-only; existing lines are preserved.
    /// </summary>
    private static void EnsureGitIgnoreEntries(string rootPath, params string[] entries)
    {
        var gitIgnorePath = Path.Combine(rootPath, ".gitignore");
        var existing = File.Exists(gitIgnorePath) ? File.ReadAllText(gitIgnorePath) : string.Empty;
        // Lines are split on newline and trimmed, so CRLF files and indented entries still match,
        // and re-running adds no duplicates.
        var existingLines = new HashSet<string>(
            existing.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        var toAdd = entries.Where(e => !existingLines.Contains(e)).ToArray();
        if (toAdd.Length == 0)
        {
            return;
        }

        // A separator is added first when the file lacks a final newline, so the first new entry
        // is not joined onto the last existing line.
        var leadingSeparator = existing.Length > 0 && !existing.EndsWith('\n') ? "\n" : string.Empty;
        var appended = leadingSeparator + string.Join('\n', toAdd) + "\n";
        File.AppendAllText(gitIgnorePath, appended);
    }

    /// <summary>Runs the libgit2 native probe, honoring abort-vs-warn policy.</summary>
    private static void RunProbe(string rootPath, ILogger logger, Func<string, LibGit2ProbeResult>? probe, bool abortOnProbeFailure)
    {
        try
        {
            // The injected probe replaces the native one, so callers can run this without libgit2.
            var run = probe ?? (path => LibGit2NativeProbe.Probe(path, "seed.txt"));
            var result = run(rootPath);
            logger.LogInformation(
                "LibGit2Sharp native OK — HEAD {HeadSha}, read blob {Blob} ({Length} bytes)",
                result.HeadSha,
                result.ProbedBlobPath,
                result.ProbedBlobLength);
        }
        catch (Exception ex)
        {
            if (abortOnProbeFailure)
            {
                logger.LogCritical(
                    ex,
                    "LibGit2Sharp native probe FAILED at {Path}. The read path depends on libgit2 " +
                    "(Phase 5), so startup is aborted.", rootPath);
                // The bare throw keeps the original exception and its stack trace for the host.
                throw;
            }

            logger.LogWarning(
                ex,
                "LibGit2Sharp native probe FAILED at {Path}. Startup continues (warn-not-abort).", rootPath);
        }
    }
}
