using System.Collections.Generic;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Resolves file paths within the library folder structure.
/// </summary>
public interface ILibraryResolver
{
    /// <summary>
    /// Gets the relative path for the libraries directory within the content source.
    /// </summary>
    string LibrariesPath { get; }

    /// <summary>
    /// Checks if a library exists in the content source.
    /// Accepts with or without .json extension.
    /// </summary>
    bool LibraryExists(string libraryName);

    /// <summary>
    /// Resolves the relative path for a library file within the content source.
    /// </summary>
    /// <param name="libraryName">The library name (with or without .json extension).</param>
    /// <returns>Relative path from content source root (e.g., "mds/libraries/fibo-props.json").</returns>
    string ResolveLibraryPath(string libraryName);

    /// <summary>
    /// Gets the library filename, ensuring it has .json extension.
    /// </summary>
    /// <param name="libraryName">The library name (with or without .json extension).</param>
    /// <returns>Library filename with .json extension.</returns>
    string GetLibraryPath(string libraryName);

    /// <summary>
    /// Gets all library file names in the libraries directory.
    /// </summary>
    IEnumerable<string> GetAllLibraries();

    /// <summary>
    /// Gets all library file names from a specific content source.
    /// </summary>
    IEnumerable<string> GetAllLibraries(IContentSource source);
}
