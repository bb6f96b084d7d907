using Selravo.Atlas;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.DataTypes;

/// <summary>
/// Batch counterpart to <c>RemoveDataTypeCommand</c>: rejects an empty
/// batch up front, then removes all targets as one mutation set and
/// writes ONE commit on the target branch through the orchestrator's
/// write primitive. Returns the removed names.
/// </summary>
public record RemoveLibraryDataTypesCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<string> Names
) : ICommand<IReadOnlyList<string>>;

/// <summary>
/// Mirrors the add handler: one batch of names, one commit, and the removed names returned on
/// success.
/// </summary>
internal sealed class RemoveLibraryDataTypesCommandHandler(
    IAtlasWriteOrchestrator orchestrator
) : ICommandHandler<RemoveLibraryDataTypesCommand, IReadOnlyList<string>>
{
    public async Task<Result<IReadOnlyList<string>>>
        Handle(RemoveLibraryDataTypesCommand request, CancellationToken ct)
    {
        // An empty name list fails here before any branch write starts, so no commit is made for
        // it.
        var empty = BatchWriter.RejectEmpty(request.Names, "data type names");
        if (empty is not null) return Result.Failure<IReadOnlyList<string>>(empty);

        // All removals share one delegate and therefore one commit; each name is passed to
        // DataTypeWriter.Remove as given.
        return await orchestrator.ExecuteLibraryWriteAsync(
            request.Library,
            request.Branch,
            request.Author,
            DataTypeBatchCommitMessage.Remove(request.Names),
            persistence => BatchWriter.Apply(request.Names,
                name => DataTypeWriter.Remove(persistence.Ontology, request.Library, name)),
            ct);
    }
}
