using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries.Imports;

/// <summary>
/// Add an import of one library into another.
/// </summary>
public sealed record AddLibraryImportCommand(
    string Library,
    string Import,
    string? Branch = null,
    CommitIdentity? Author = null) : ICommand<LibraryImportResult>;

/// <summary>
/// Result of adding an import.
/// </summary>
public sealed record LibraryImportResult(string Library, string Import);
