using Selravo.Core.Application.Abstractions.Commands;

namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Updates a local library's description on a branch.
/// </summary>
/// <param name="LibraryName">Name of the library file (without the .jsonld extension).</param>
/// <param name="Description">New rdfs:comment value on owl:Ontology.</param>
/// <param name="Branch">
/// Branch overlay to write into, or <see langword="null"/> for the default <c>main</c> overlay.
/// </param>
/// <param name="UpdatedBy">Identity of the agent initiating the update.</param>
public sealed record UpdateLibraryCommand(
    string LibraryName,
    string Description,
    string? Branch = null,
    CommitIdentity? UpdatedBy = null) : ICommand<LibraryUpdateResult>;

/// <summary>Result of updating a library.</summary>
/// <param name="Library">Library name that was updated.</param>
/// <param name="Description">New description persisted to the ontology.</param>
public sealed record LibraryUpdateResult(
    string Library,
    string Description);
