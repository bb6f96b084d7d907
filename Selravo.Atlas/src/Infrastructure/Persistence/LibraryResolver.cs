using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Resolves library names to file paths in the configured persistence path.
/// </summary>
public class LibraryResolver : ILibraryResolver
{
    private readonly string _librariesPath;

    /// <summary>
    /// Initializes a new instance of the LibraryResolver.
    /// </summary>
    /// <param name="rootPath">The root persistence path (e.g., "C:/Atlas", "/home/user/atlas").</param>
    public LibraryResolver(string rootPath)
    {
        ArgumentNullException.ThrowIfNull(rootPath);
        // Every library path below hangs off this one subfolder, so "C:/Atlas" gives library files
        // under "C:/Atlas/libraries".
        _librariesPath = Path.Combine(rootPath, "libraries");
    }

    /// <inheritdoc />
    public string LibrariesPath => _librariesPath;

    /// <inheritdoc />
    public bool LibraryExists(string libraryName)
    {
        // A false result covers both an absent file and an absent libraries folder; no exception
        // is raised for either.
        var libraryPath = GetLibraryPath(libraryName);
        var exists = File.Exists(libraryPath);
        return exists;
    }

    /// <inheritdoc />
    public string? ResolveLibraryPath(string libraryName)
    {
        var libraryPath = GetLibraryPath(libraryName);
        // Null means the computed path has no file yet; GetLibraryPath still returns that path,
        // which callers can use to create the file.
        if (!File.Exists(libraryPath))
            return null;

        return libraryPath;
    }

    /// <inheritdoc />
    public string GetLibraryPath(string libraryName)
    {
        // Handle case where libraryName already contains .jsonld extension
        var filename = libraryName.EndsWith(".jsonld", StringComparison.OrdinalIgnoreCase)
            ? libraryName
            : $"{libraryName}.jsonld";

        // The name is not checked here, so one holding separators or a rooted path is combined as
        // given. "core" and "core.JSONLD" both end in the same folder, but the second keeps its
        // own casing.
        return Path.Combine(_librariesPath, filename);
    }

    /// <summary>
    /// Gets all library files in the libraries directory.
    /// </summary>
    /// <returns>Collection of library names (without .jsonld extension).</returns>
    public IEnumerable<string> GetAllLibraries()
    {
        // A missing folder means no libraries yet, not an error, so the caller gets an empty
        // sequence.
        if (!Directory.Exists(_librariesPath))
            return Enumerable.Empty<string>();

        // Names are sorted by the current culture's default string order, not ordinally, so the
        // order can differ between machines.
        return Directory.GetFiles(_librariesPath, "*.jsonld")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => name != null)
            .Cast<string>()
            .OrderBy(name => name);
    }

    /// <inheritdoc />
    public IEnumerable<string> GetAllLibraries(IContentSource source)
    {
        // Unlike the disk overload, this one keeps the source's listing order and does no sorting.
        ArgumentNullException.ThrowIfNull(source);

        var names = new List<string>();
        foreach (var path in source.List("libraries", "*.jsonld", recursive: false))
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            // A file named only ".jsonld" yields an empty stem and is skipped.
            if (!string.IsNullOrEmpty(stem))
            {
                names.Add(stem);
            }
        }

        return names;
    }
}
