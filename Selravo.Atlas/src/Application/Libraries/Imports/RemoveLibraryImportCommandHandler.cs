/*
 * Removes one import entry from a library's context file within a single branch write and commit.
 * Checks that need only the request run first: blank names, read-only libraries and the protected
 * atlas-core import. Inside the worktree the handler resolves the context file, confirms it lies
 * under the libraries folder and exists, and checks that it contains the import and that nothing
 * references it. Only then does it rewrite the file.
 */
namespace Selravo.Atlas.Application.Libraries.Imports;

using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

/// <summary>
/// Handles import list entry removal.
/// </summary>
internal sealed class RemoveLibraryImportCommandHandler : ICommandHandler<RemoveLibraryImportCommand> {
  private const string AtlasCore = "atlas-core";

  private readonly IAtlasWriteOrchestrator _orchestrator;

  public RemoveLibraryImportCommandHandler(IAtlasWriteOrchestrator orchestrator) {
    _orchestrator = orchestrator;
  }

  public async Task<Result> Handle(
    RemoveLibraryImportCommand request,
    CancellationToken cancellationToken
  ) {
    // A blank library or import name is reported with the same invalid-name error.
    if (string.IsNullOrWhiteSpace(request.Library) ||
        string.IsNullOrWhiteSpace(request.Import)) {
      return Result.Failure(LibraryErrors.LibraryInvalidName);
    }

    if (SystemLibraries.IsReadOnly(request.Library)) {
      return Result.Failure(
        LibraryErrors.LibraryReadOnly(request.Library)
      );
    }

    // atlas-core is protected and cannot be removed as an import
    if (string.Equals(request.Import, AtlasCore, StringComparison.OrdinalIgnoreCase)) {
      // The match ignores case, so "ATLAS-CORE" is refused too, and the error names the constant.
      return Result.Failure(LibraryErrors.LibraryReadOnly(AtlasCore));
    }

    // Without an author, the commit is made as the anonymous identity.
    var author = request.Author ?? CommitIdentity.Anonymous;

    var result = await _orchestrator.ExecuteInBranchAsync(
      request.Branch,
      author,
      $"Remove library import: {request.Import} from {request.Library}",
      worktreePath => {
        // Both paths are made absolute so that ".." segments are resolved before the containment
        // check.
        var librariesRoot = Path.GetFullPath(Path.Combine(worktreePath, "libraries"));
        var context = Path.GetFullPath(Path.Combine(
          librariesRoot,
          LibraryContextImports.FileRef(request.Library)
        ));
        // The appended separator rejects a path equal to the libraries folder itself or one in a
        // sibling folder that shares its name as a prefix.
        if (!context.StartsWith(librariesRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal)) {
          return Result.Failure<bool>(LibraryErrors.LibraryInvalidName);
        }
        if (!File.Exists(context)) {
          return Result.Failure<bool>(LibraryErrors.LibraryNotFound(request.Library));
        }

        var json = File.ReadAllText(context);
        if (!LibraryContextImports.Contains(json, request.Import)) {
          return Result.Failure<bool>(
            LibraryErrors.ImportNotFound(request.Library, request.Import)
          );
        }

        // Any remaining reference blocks removal, and the count is included in the error.
        var references = LibraryContextImports.CountReferences(json, request.Import);
        if (references > 0) {
          return Result.Failure<bool>(
            LibraryErrors.ImportInUse(request.Library, request.Import, references)
          );
        }

        // The whole file is overwritten with the rewritten JSON text.
        File.WriteAllText(context, LibraryContextImports.Remove(json, request.Import));
        return Result.Success(true);
      },
      cancellationToken
    );

    // The callback's boolean value is dropped, and only success or the error is passed on.
    return result.IsSuccess ? Result.Success() : Result.Failure(result.Error);
  }
}
