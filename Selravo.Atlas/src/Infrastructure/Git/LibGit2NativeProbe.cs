/*
 * Opens the repository at a root path through LibGit2 and reports the HEAD commit's SHA and the
 * path and byte size of one blob in its tree. Probe switches off owner validation before opening
 * the repository and throws when HEAD has no commit. It then asks ReadKnownOrFirstBlob for a blob.
 * That is the named file when it exists as a blob, otherwise the first blob found by FirstBlob's
 * search.
 */
using LibGit2Sharp;

namespace Selravo.Atlas.Infrastructure.Git;

public static class LibGit2NativeProbe
{
    public static LibGit2ProbeResult Probe(string rootPath, string knownBlobRelativePath = "seed.txt")
    {
        GitCommandLine.DisableLibGit2OwnerValidation();
        using var repo = new Repository(rootPath);
        var head = repo.Head.Tip
            ?? throw new InvalidOperationException($"LibGit2 probe: repository at '{rootPath}' has no commit at HEAD.");

        string headSha = head.Sha;
        var (blobPath, blobLength) = ReadKnownOrFirstBlob(head.Tree, knownBlobRelativePath);

        return new LibGit2ProbeResult(headSha, blobPath, blobLength);
    }

    private static (string Path, long Length) ReadKnownOrFirstBlob(Tree tree, string knownBlobRelativePath)
    {
        // The tree indexer takes a slash-separated relative path, so a nested name like
        // "a/seed.txt" also resolves; if that name is a directory, the search below runs instead.
        var known = tree[knownBlobRelativePath];
        if (known is not null && known.TargetType == TreeEntryTargetType.Blob)
        {
            var knownBlob = (Blob)known.Target;
            return (knownBlobRelativePath, knownBlob.Size);
        }

        var firstFound = FirstBlob(tree, prefix: string.Empty)
            ?? throw new InvalidOperationException("LibGit2 probe: HEAD tree contains no blob to read.");
        return firstFound;
    }

    /// <summary>
    /// Each level checks its own blobs first, then walks its subtrees in enumeration order,
    /// building paths with '/'. For a tree holding dir/a.txt and b.txt, the result is b.txt.
    /// </summary>
    private static (string Path, long Length)? FirstBlob(Tree tree, string prefix)
    {
        // Top-level blobs are preferred over nested ones.
        foreach (var entry in tree)
        {
            if (entry.TargetType == TreeEntryTargetType.Blob)
            {
                var blob = (Blob)entry.Target;
                var path = prefix.Length == 0 ? entry.Name : $"{prefix}/{entry.Name}";
                return (path, blob.Size);
            }
        }

        foreach (var entry in tree)
        {
            if (entry.TargetType == TreeEntryTargetType.Tree)
            {
                var nested = (Tree)entry.Target;
                var path = prefix.Length == 0 ? entry.Name : $"{prefix}/{entry.Name}";
                var deeper = FirstBlob(nested, path);
                if (deeper is not null) return deeper;
            }
        }

        // Null only when neither this tree nor any subtree holds a blob.
        return null;
    }
}

public readonly record struct LibGit2ProbeResult(
    string HeadSha,
    string ProbedBlobPath,
    long ProbedBlobLength);
