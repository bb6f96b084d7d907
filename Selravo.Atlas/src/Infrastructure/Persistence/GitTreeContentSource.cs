/*
 * Serves file content from one commit's tree in a git repository, through the same path-based
 * interface as the disk source. The constructor opens a repository handle, resolves the commit and
 * keeps its tree. Every later lookup walks that fixed tree, so results stay the same even if the
 * repository changes. The handle is released in Dispose, or at once if the commit can't be
 * resolved.
 */
using System;
using System.Collections.Generic;
using LibGit2Sharp;
using Selravo.Atlas.Infrastructure.Git;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Reads content from a commit's tree of the Atlas source repository.
/// The repository handle is dedicated and read-only for the lifetime of this instance.
/// </summary>
internal sealed class GitTreeContentSource : IContentSource, IDisposable
{
    private readonly IRepository _repository;
    private readonly Tree _tree;
    private bool _disposed;

    public GitTreeContentSource(IGitRepositoryFactory factory, string commitSha)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentException.ThrowIfNullOrEmpty(commitSha);

        _repository = factory.OpenRead();
        try
        {
            // An unknown commit id that Lookup returns as null becomes a ContentNotFoundException.
            Commit? commit = _repository.Lookup<Commit>(commitSha)
                             ?? throw new ContentNotFoundException(commitSha);
            _tree = commit.Tree;
        }
        catch
        {
            // No instance will exist to dispose the repository handle opened above, so it is
            // released here before rethrowing.
            _repository.Dispose();
            throw;
        }
    }

    public string ReadText(string relativePath)
    {
        string normalized = ContentPath.Normalize(relativePath);
        Blob? blob = LookupBlob(normalized);
        if (blob == null)
        {
            throw new ContentNotFoundException(normalized);
        }

        return blob.GetContentText();
    }

    public bool TryReadText(string relativePath, out string content)
    {
        string normalized = ContentPath.Normalize(relativePath);
        Blob? blob = LookupBlob(normalized);
        if (blob != null)
        {
            content = blob.GetContentText();
            return true;
        }

        content = null;
        return false;
    }

    public bool Exists(string relativePath)
    {
        return LookupBlob(ContentPath.Normalize(relativePath)) != null;
    }

    public IReadOnlyList<string> List(string prefix, string pattern, bool recursive)
    {
        string normalizedPrefix = ContentPath.Normalize(prefix);
        // An empty prefix means the commit's root tree; otherwise the prefix is looked up as a
        // nested path, and a missing entry or a non-directory yields an empty list.
        Tree? root = normalizedPrefix.Length == 0 ? _tree : _tree[normalizedPrefix]?.Target as Tree;
        if (root == null)
        {
            return Array.Empty<string>();
        }

        Func<string, bool> matches = GlobMatcher.Create(pattern);
        List<string> results = new();
        // Breadth-first walk in which each queued subtree carries its logical path, so entries
        // come out root-relative, e.g. "domains" plus "core" gives "domains/core".
        Queue<(Tree Tree, string Path)> pending = new();
        pending.Enqueue((root, normalizedPrefix));

        while (pending.Count > 0)
        {
            (Tree tree, string currentPath) = pending.Dequeue();
            foreach (TreeEntry entry in tree)
            {
                string entryPath = JoinLogical(currentPath, entry.Name);
                if (entry.TargetType == TreeEntryTargetType.Blob)
                {
                    // Only the entry name is matched against the pattern, not the full path, as
                    // with directory enumeration on disk.
                    if (matches(entry.Name))
                    {
                        results.Add(entryPath);
                    }
                }
                else if (recursive && entry.TargetType == TreeEntryTargetType.Tree)
                {
                    pending.Enqueue(((Tree) entry.Target, entryPath));
                }
            }
        }

        // Sorted ordinally so the order matches DiskContentSource.List regardless of traversal
        // order.
        results.Sort(StringComparer.Ordinal);
        return results;
    }

    private Blob? LookupBlob(string normalizedPath)
    {
        // An empty path is reported as absent instead of being looked up.
        if (normalizedPath.Length == 0)
        {
            return null;
        }

        return _tree[normalizedPath]?.Target as Blob;
    }

    private static string JoinLogical(string prefix, string name)
    {
        return prefix.Length == 0 ? name : $"{prefix}/{name}";
    }

    public void Dispose()
    {
        // Repeat calls are ignored, so the handle is released once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _repository.Dispose();
    }
}
