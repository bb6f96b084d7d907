using Selravo.Atlas;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.DataTypes;

/// <summary>
/// Batch counterpart to <c>AddDataTypeCommand</c>: rejects an empty batch
/// up front, then applies all creates as one mutation set and writes ONE
/// commit on the target branch through the orchestrator's
/// <c>ExecuteLibraryWriteAsync</c> primitive. Returns the created types.
/// </summary>
public record AddLibraryDataTypesCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<AddDataTypeRequest> Items
) : ICommand<IReadOnlyList<CompoundPropertyType>>;

/// <summary>
/// Thin adapter over the orchestrator's write primitive; holds no state of its own, so all branch
/// and commit handling happens inside ExecuteLibraryWriteAsync.
/// </summary>
internal sealed class AddLibraryDataTypesCommandHandler(
    IAtlasWriteOrchestrator orchestrator
) : ICommandHandler<AddLibraryDataTypesCommand, IReadOnlyList<CompoundPropertyType>>
{
    public async Task<Result<IReadOnlyList<CompoundPropertyType>>>
        Handle(AddLibraryDataTypesCommand request, CancellationToken ct)
    {
        // The empty check runs before the orchestrator is called, so an empty batch never opens a
        // write or produces an empty commit on the branch.
        var empty = BatchWriter.RejectEmpty(request.Items, "data types");
        if (empty is not null) return Result.Failure<IReadOnlyList<CompoundPropertyType>>(empty);

        // Every item is created inside one delegate, so the whole batch lands as a single commit
        // by the given author, with a message built from all items.
        return await orchestrator.ExecuteLibraryWriteAsync(
            request.Library,
            request.Branch,
            request.Author,
            DataTypeBatchCommitMessage.Add(request.Items),
            persistence => BatchWriter.Apply(request.Items,
                item => DataTypeWriter.Create(persistence.Ontology, request.Library, item)),
            ct);
    }
}
