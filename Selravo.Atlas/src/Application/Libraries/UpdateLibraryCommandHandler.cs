/*
 * Sets or clears a library's description. After the name and read-only checks, the file name from
 * the resolver is reopened under the worktree's libraries folder inside the orchestrator callback.
 * The file is then rewritten by OntologyMetadataWriter.WithDescription and saved.
 */
namespace Selravo.Atlas.Application.Libraries;

using System;
using System.Threading;
using System.Threading.Tasks;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

using MediatR;

internal sealed class UpdateLibraryCommandHandler(
    ILibraryResolver resolver,
    IAtlasWriteOrchestrator orchestrator) : ICommandHandler<UpdateLibraryCommand, LibraryUpdateResult> {

    public async Task<Result<LibraryUpdateResult>> Handle(UpdateLibraryCommand request, CancellationToken cancellationToken) {
        // An empty or whitespace-only name is reported as not found rather than as invalid.
        if (string.IsNullOrWhiteSpace(request.LibraryName)) {
            return Result.Failure<LibraryUpdateResult>(LibraryErrors.LibraryNotFound(request.LibraryName));
        }

        if (SystemLibraries.IsReadOnly(request.LibraryName)) {
            return Result.Failure<LibraryUpdateResult>(LibraryErrors.LibraryReadOnly(request.LibraryName));
        }

        // Only the file name from the resolver is kept, so the file is looked up in the branch
        // worktree and not at the resolver's location.
        var libraryFileName = System.IO.Path.GetFileName(resolver.GetLibraryPath(request.LibraryName));

        // A whitespace-only description becomes null, which clears the description and selects the
        // "Clear description" message; any other description is trimmed.
        var description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();

        var author = request.UpdatedBy ?? CommitIdentity.Anonymous;
        var message = description is null
            ? $"Clear description: {request.LibraryName}"
            : $"Update description: {request.LibraryName}";

        var result = await orchestrator.ExecuteInBranchAsync(
            request.Branch,
            author,
            message,
            worktreePath => {
                var path = System.IO.Path.Combine(worktreePath, "libraries", libraryFileName);
                if (!System.IO.File.Exists(path)) {
                    return Result.Failure<LibraryUpdateResult>(LibraryErrors.LibraryNotFound(request.LibraryName, request.Branch));
                }

                var doc = System.IO.File.ReadAllText(path);
                var updated = OntologyMetadataWriter.WithDescription(doc, description);
                // A null from WithDescription is reported as not found, and the file is not
                // written.
                if (updated is null) {
                    return Result.Failure<LibraryUpdateResult>(LibraryErrors.LibraryNotFound(request.LibraryName, request.Branch));
                }

                System.IO.File.WriteAllText(path, updated);

                return Result.Success(new LibraryUpdateResult(request.LibraryName, description));
            },
            cancellationToken);

        return result;
    }
}
