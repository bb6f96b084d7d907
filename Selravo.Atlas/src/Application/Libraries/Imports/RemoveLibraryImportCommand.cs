namespace Selravo.Atlas.Application.Libraries.Imports;

using Selravo.Core.Application.Abstractions.Commands;

/// <summary>
/// Removes an import from a library.
/// </summary>
/// <param name="Library">The library name.</param>
/// <param name="Import">The import identity (filename or extension IRI) to remove.</param>
/// <param name="Branch">The branch name (optional).</param>
/// <param name="Author">The commit author identity.</param>
public sealed record RemoveLibraryImportCommand(
  string Library,
  string Import,
  string? Branch = null,
  CommitIdentity? Author = null
) : ICommand;
