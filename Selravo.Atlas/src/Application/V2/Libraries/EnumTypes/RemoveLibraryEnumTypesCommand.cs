/*
 * Removes a batch of enumeration types, named by the caller, as one commit on a library branch.
 * The name list is first checked for emptiness. The orchestrator then opens a write scope with the
 * author and a commit message built from the names. Inside that scope, BatchWriter.Apply runs
 * EnumTypeWriter.Remove once per name.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.EnumTypes;

/// <summary>
/// Removes several enumeration types from a library in a single versioned batch commit (all or nothing).
/// </summary>
public record RemoveLibraryEnumTypesCommand(string Library, string Branch, CommitIdentity Author, IReadOnlyList<string> Names) : ICommand<IReadOnlyList<string>>;

internal sealed class RemoveLibraryEnumTypesCommandHandler : ICommandHandler<RemoveLibraryEnumTypesCommand, IReadOnlyList<string>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    public RemoveLibraryEnumTypesCommandHandler(IAtlasWriteOrchestrator orchestrator) { _orchestrator = orchestrator; }

    public async Task<Result<IReadOnlyList<string>>> Handle(RemoveLibraryEnumTypesCommand request, CancellationToken ct)
    {
        // An empty name list fails here, before any write scope is opened or any commit message is
        // built; the error from RejectEmpty is returned as is.
        var empty = BatchWriter.RejectEmpty(request.Names, "enum type names");
        if (empty != null) return Result.Failure<IReadOnlyList<string>>(empty);

        // Each removal gets the library name along with the entry name, and whatever Apply returns
        // becomes the command's result.
        var result = await _orchestrator.ExecuteLibraryWriteAsync(
            request.Library, request.Branch, request.Author, EnumTypeBatchCommitMessage.Remove(request.Names),
            (AtlasPersistence persistence) => BatchWriter.Apply(request.Names,
                name => EnumTypeWriter.Remove(persistence.Ontology, request.Library, name)), ct);
        return result;
    }
}
