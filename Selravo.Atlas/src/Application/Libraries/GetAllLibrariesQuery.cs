using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Query for retrieving all available libraries.
/// </summary>
public sealed record GetAllLibrariesQuery(string? Branch = null) : IQuery<IReadOnlyList<LibrarySummary>>;

/// <summary>
/// Summary of a library including metadata.
/// </summary>
/// <param name="Name">Library name (filename without extension).</param>
/// <param name="Path">Relative path to the library file.</param>
/// <param name="Description">Optional description from library metadata.</param>
/// <param name="IsReadOnly">Whether the library is read-only (system libraries).</param>
public sealed record LibrarySummary(
    string Name,
    string Path,
    string? Description = null,
    bool IsReadOnly = false);
