/*
 * Maps changed repository paths to the model domains and libraries they touch, then sorts each
 * into still present or deleted in a worktree. Describe splits porcelain-style status entries into
 * plain paths and feeds them to Summarize. It then checks the worktree on disk for each name
 * before building a RepositoryContentChange.
 */
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Git;

internal static class ModelChangePaths
{
    /// <summary>
    /// Paths must use '/'. A path under domains/&lt;name&gt;/ counts that name. A .jsonld file
    /// directly in libraries/ counts its name without extension. Anything else adds to Other. For
    /// example, domains/x/a.jsonld, domains/x/b.jsonld, libraries/y.jsonld and README.md give [x],
    /// [y] and 1.
    /// </summary>
    public static (IReadOnlyList<string> Domains, IReadOnlyList<string> Libraries, int Other) Summarize(IEnumerable<string> paths)
    {
        // Ordinal sorted sets drop duplicates and give a stable order.
        var domains = new SortedSet<string>(StringComparer.Ordinal);
        var libraries = new SortedSet<string>(StringComparer.Ordinal);
        var other = 0;
        foreach (var path in paths)
        {
            var segments = path.Split('/');
            if (segments.Length >= 3 && segments[0] == "domains")
            {
                domains.Add(segments[1]);
            }
            else if (segments.Length == 2 && segments[0] == "libraries" && segments[1].EndsWith(".jsonld", StringComparison.Ordinal))
            {
                libraries.Add(Path.GetFileNameWithoutExtension(segments[1]));
            }
            else
            {
                other++;
            }
        }

        return (domains.ToArray(), libraries.ToArray(), other);
    }

    public static RepositoryContentChange Describe(
        string branch,
        string worktreePath,
        IEnumerable<string> porcelainPaths,
        bool advancedTarget,
        string visibleTo)
    {
        var (changedDomains, changedLibraries, _) = Summarize(porcelainPaths.SelectMany(SplitPorcelainPath));

        var activeDomains = new List<string>();
        var deletedDomains = new List<string>();
        foreach (var domain in changedDomains)
        {
            var domainDir = Path.Combine(worktreePath, "domains", domain);
            // A domain stays active only if its folder still holds a top-level .jsonld file, so an
            // emptied folder is reported as deleted.
            var existsInWorktree = Directory.Exists(domainDir)
                && Directory.EnumerateFiles(domainDir, "*.jsonld").Any();
            (existsInWorktree ? activeDomains : deletedDomains).Add(domain);
        }

        var activeLibraries = new List<string>();
        var deletedLibraries = new List<string>();
        foreach (var library in changedLibraries)
        {
            var libraryFile = Path.Combine(worktreePath, "libraries", library + ".jsonld");
            var existsInWorktree = File.Exists(libraryFile);
            (existsInWorktree ? activeLibraries : deletedLibraries).Add(library);
        }

        return new RepositoryContentChange(branch, activeDomains, activeLibraries, deletedDomains, deletedLibraries, advancedTarget, visibleTo);
    }

    /// <summary>
    /// A rename entry "old -&gt; new" yields both paths, so both locations are reported.
    /// Surrounding quotes are stripped, but escapes inside them are kept.
    /// </summary>
    private static IEnumerable<string> SplitPorcelainPath(string path)
    {
        foreach (var piece in path.Split(" -> ", StringSplitOptions.None))
        {
            var trimmed = piece.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
            {
                trimmed = trimmed[1..^1];
            }
            if (trimmed.Length > 0)
            {
                yield return trimmed;
            }
        }
    }
}
