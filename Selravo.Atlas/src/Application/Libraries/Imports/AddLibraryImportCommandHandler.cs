/*
 * Handles the command that adds one library to another library's import list. The name, read-only
 * and self-import checks run first and touch no files. The remaining work runs inside the
 * ExecuteInBranchAsync callback, against the worktree path that the orchestrator supplies, with
 * the author and message passed alongside. Inside the callback both library files are resolved
 * under the worktree's libraries folder, and the import is rejected if it is already present or
 * would close a cycle. Only then is the importing library's JSON rewritten.
 */
namespace Selravo.Atlas.Application.Libraries.Imports;

using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

internal sealed class AddLibraryImportCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<AddLibraryImportCommand, LibraryImportResult> {

    public async Task<Result<LibraryImportResult>> Handle(AddLibraryImportCommand request, CancellationToken cancellationToken) {
        if (string.IsNullOrWhiteSpace(request.Library) || string.IsNullOrWhiteSpace(request.Import)) {
            return Result.Failure<LibraryImportResult>(LibraryErrors.LibraryInvalidName);
        }

        if (SystemLibraries.IsReadOnly(request.Library)) {
            return Result.Failure<LibraryImportResult>(LibraryErrors.LibraryReadOnly(request.Library));
        }

        // The comparison ignores case, so importing "Core" into "core" is rejected as a
        // self-import.
        if (string.Equals(request.Library, request.Import, StringComparison.OrdinalIgnoreCase)) {
            return Result.Failure<LibraryImportResult>(LibraryErrors.SelfImport(request.Library));
        }

        var author = request.Author ?? CommitIdentity.Anonymous;
        var result = await orchestrator.ExecuteInBranchAsync(
            request.Branch,
            author,
            $"Import library: {request.Import} into {request.Library}",
            worktreePath => {
                var librariesDir = System.IO.Path.Combine(worktreePath, "libraries");
                // A name such as "../x" resolves outside the libraries folder and yields null,
                // which is reported as an invalid name rather than as not found.
                var libraryFile = ResolveInside(librariesDir, LibraryContextImports.FileRef(request.Library));
                var importFile = ResolveInside(librariesDir, LibraryContextImports.FileRef(request.Import));
                if (libraryFile is null || importFile is null) {
                    return Result.Failure<LibraryImportResult>(LibraryErrors.LibraryInvalidName);
                }

                if (!System.IO.File.Exists(libraryFile)) {
                    return Result.Failure<LibraryImportResult>(LibraryErrors.LibraryNotFound(request.Library));
                }

                if (!System.IO.File.Exists(importFile)) {
                    return Result.Failure<LibraryImportResult>(LibraryErrors.LibraryNotFound(request.Import));
                }

                var libraryJson = System.IO.File.ReadAllText(libraryFile);
                if (LibraryContextImports.Contains(libraryJson, request.Import)) {
                    return Result.Failure<LibraryImportResult>(LibraryErrors.ImportAlreadyExists(request.Library, request.Import));
                }

                // A path from the import back to the library means the new edge would close a
                // cycle. For example, adding B into A when B imports C and C imports A gives the
                // path [B, C, A] and the reported loop [A, B, C, A].
                var cyclePath = LibraryContextImports.FindImportPath(librariesDir, request.Import, request.Library);
                if (cyclePath is not null) {
                    var toClose = new List<string>(cyclePath.Count + 1) { request.Library };
                    toClose.AddRange(cyclePath);

                    return Result.Failure<LibraryImportResult>(LibraryErrors.ImportCycle(request.Library, request.Import, toClose));
                }

                // This write is reached only after every check passes, so the file is left
                // untouched on each failure.
                System.IO.File.WriteAllText(libraryFile, LibraryContextImports.Insert(libraryJson, request.Import));

                return Result.Success(new LibraryImportResult(request.Library, request.Import));
            },
            cancellationToken);

        return result;
    }

    private static string? ResolveInside(string directory, string fileName) {
        var baseDir = System.IO.Path.GetFullPath(directory);
        var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, fileName));
        // The trailing separator keeps a sibling folder such as "libraries2" from passing the
        // prefix test for "libraries".
        var prefix = System.IO.Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + System.IO.Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.Ordinal) ? fullPath : null;
    }
}
