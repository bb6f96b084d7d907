/*
 * Applies a batch of enumeration type updates as one commit on a library branch. After an
 * emptiness check, the orchestrator's write scope receives the author and a commit message built
 * from all items. Inside that scope, BatchWriter.Apply calls EnumTypeWriter.Update for each item
 * and yields a list of EnumerationType.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.EnumTypes;

/// <summary>
/// Updates several enumeration types in a library in a single versioned batch commit (all or nothing).
/// </summary>
public record UpdateLibraryEnumTypesCommand(string Library, string Branch, CommitIdentity Author, IReadOnlyList<EnumTypeUpdateItem> Items) : ICommand<IReadOnlyList<EnumerationType>>;

internal sealed class UpdateLibraryEnumTypesCommandHandler : ICommandHandler<UpdateLibraryEnumTypesCommand, IReadOnlyList<EnumerationType>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    public UpdateLibraryEnumTypesCommandHandler(IAtlasWriteOrchestrator orchestrator) { _orchestrator = orchestrator; }

    public async Task<Result<IReadOnlyList<EnumerationType>>> Handle(UpdateLibraryEnumTypesCommand request, CancellationToken ct)
    {
        // An empty item list fails before the orchestrator is called, so no commit is attempted.
        var empty = BatchWriter.RejectEmpty(request.Items, "enum types");
        if (empty != null) return Result.Failure<IReadOnlyList<EnumerationType>>(empty);

        // Each item supplies the Name used to find the type and the Update applied to it. The
        // library name is passed as well, and Apply's result is returned unchanged.
        var result = await _orchestrator.ExecuteLibraryWriteAsync(
            request.Library, request.Branch, request.Author, EnumTypeBatchCommitMessage.Update(request.Items),
            (AtlasPersistence persistence) => BatchWriter.Apply(request.Items,
                item => EnumTypeWriter.Update(persistence.Ontology, request.Library, item.Name, item.Update)), ct);
        return result;
    }
}
