/*
 * Serves file content from a directory on disk, addressed by '/'-separated paths relative to
 * RootPath. Reads, existence checks and listings first turn the logical path into an OS path under
 * the root. Listings convert found files back to logical form, so callers such as
 * DependencyResolver can pass the results straight back in.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Reads content from the runtime filesystem rooted at a directory.
/// </summary>
public sealed class DiskContentSource : IContentSource
{
    public string RootPath { get; }

    public DiskContentSource(string rootPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(rootPath);
        RootPath = rootPath;
    }

    public string ReadText(string relativePath)
    {
        string osPath = ToOsPath(relativePath);
        if (!File.Exists(osPath))
        {
            throw new FileNotFoundException($"Content not found: {ContentPath.Normalize(relativePath)}");
        }

        return File.ReadAllText(osPath);
    }

    /// <summary>
    /// Returns false with null content when the file is missing, so callers can skip absent
    /// references without catching exceptions; an existing file that can't be read still throws
    /// from File.ReadAllText.
    /// </summary>
    public bool TryReadText(string relativePath, out string content)
    {
        string osPath = ToOsPath(relativePath);
        if (!File.Exists(osPath))
        {
            content = null;
            return false;
        }

        content = File.ReadAllText(osPath);
        return true;
    }

    public bool Exists(string relativePath)
    {
        return File.Exists(ToOsPath(relativePath));
    }

    public IReadOnlyList<string> List(string prefix, string pattern, bool recursive)
    {
        string osPrefix = ToOsPath(prefix);
        if (!Directory.Exists(osPrefix))
        {
            // A missing directory yields an empty list rather than an exception.
            return Array.Empty<string>();
        }

        SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        string[] files = Directory.GetFiles(osPrefix, pattern, option);

        List<string> logical = new(files.Length);
        foreach (string file in files)
        {
            logical.Add(ToLogicalPath(file));
        }

        // Ordinal sorting gives an order that doesn't depend on filesystem enumeration and matches
        // the git-backed source, so DependencyResolver picks the same first-listed entry point
        // from either.
        logical.Sort(StringComparer.Ordinal);
        return logical;
    }

    private string ToOsPath(string relativePath)
    {
        string normalized = ContentPath.Normalize(relativePath);
        string osRelative = normalized.Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(RootPath, osRelative);
    }

    private string ToLogicalPath(string osPath)
    {
        // Paths are made relative to RootPath and backslashes become '/', so results on Windows
        // match the logical form used elsewhere.
        string relative = Path.GetRelativePath(RootPath, osPath);
        return relative.Replace('\\', '/');
    }
}
