using Microsoft.Extensions.Logging;

namespace Selravo.Atlas.Infrastructure;

/// <summary>
/// #1237 — boot-time, idempotent move of Atlas agent session/thread state that
/// older builds wrote under the Config root (<c>&lt;ConfigStore:RootPath&gt;/sessions</c>,
/// <c>/threads</c>, and the orphan <c>/exports</c>) to its Data-root home (<c>&lt;Data&gt;/Agent/&lt;dir&gt;</c>).
///
/// One rename per directory, falling back to copy-then-delete when the rename fails.
/// A destination that already exists wins (the Data-root copy is authoritative). Never overwrites.
/// Non-fatal throughout — failure to relocate must not fail startup.
/// </summary>
internal static class ConfigRootStateRelocation
{
    public static void Run(ILogger logger, string configPath, string dataPath)
    {
        if (string.IsNullOrWhiteSpace(configPath) || string.IsNullOrWhiteSpace(dataPath))
        {
            return;
        }

        bool sameRoot = string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(configPath)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataPath)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        if (sameRoot)
        {
            // Config and Data share one root: legacy dirs still move under its Agent subfolder.
            logger.LogDebug("Atlas Config and Data roots are the same directory: {Root}", dataPath);
        }

        string agentData = Path.Combine(dataPath, "Agent");
        string[] dirs = ["sessions", "threads", "exports"];
        foreach (string dir in dirs)
        {
            MoveDirectory(logger, Path.Combine(configPath, dir), Path.Combine(agentData, dir));
        }
    }

    private static void MoveDirectory(ILogger logger, string source, string destination)
    {
        if (!Directory.Exists(source))
        {
            return;
        }

        if (Directory.Exists(destination) || File.Exists(destination))
        {
            // Data root already holds this layer's state — it is authoritative; leave legacy.
            WarnDestinationExists(logger, source, destination);
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            try
            {
                // Atomic on the same volume (the common case: both roots on one filesystem).
                Directory.Move(source, destination);
            }
            catch (IOException) when (!Directory.Exists(destination))
            {
                // Cross-volume (e.g. config on /etc, data on a volume): copy then delete.
                CopyDirectory(source, destination);
                try
                {
                    Directory.Delete(source, recursive: true);
                }
                catch (Exception deleteError)
                {
                    // State is already copied under Data root; a leftover legacy dir is
                    // harmless (the destination now exists and wins next boot).
                    logger.LogWarning(
                        "Atlas copied {Source} to {Destination} but could not remove the source: {Error}. The copy is kept; the next boot will leave both in place.",
                        source, destination, deleteError.Message);
                }
            }

            logger.LogInformation(
                "Atlas moved {Source} to {Destination} (state now lives under the Data root, #1237)",
                source, destination);
        }
        catch (Exception ex)
        {
            // Raced another process's move, or a permissions problem — either way, non-fatal;
            // the next boot re-checks and the destination-exists arm makes re-running a no-op.
            WarnFailure(logger, source, destination, ex);
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        try
        {
            Directory.CreateDirectory(destination);
            foreach (string sub in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, sub)));
            }

            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)));
            }
        }
        catch
        {
            // Best-effort cleanup of a half-copied destination so the next boot can retry cleanly.
            try
            {
                Directory.Delete(destination, recursive: true);
            }
            catch
            {
                // ignore
            }
            throw;
        }
    }

    private static void WarnDestinationExists(ILogger logger, string source, string destination) =>
        logger.LogWarning(
            "Atlas found legacy state at {Source} but {Destination} already exists; the existing Data-root copy is authoritative and the legacy one is left in place.",
            source, destination);

    private static void WarnFailure(ILogger logger, string source, string destination, Exception ex) =>
        logger.LogWarning(
            "Atlas could not move {Source} to {Destination}: {Error}",
            source, destination, ex.Message);
}
