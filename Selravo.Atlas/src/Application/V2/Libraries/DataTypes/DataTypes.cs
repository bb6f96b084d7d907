/*
 * Updates a batch of data types in a library as one write. The handler first rejects an empty item
 * list. It then asks the orchestrator to run a library write whose mutation applies every item to
 * the ontology under a single commit message.
 */
using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;

using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;


namespace Selravo.Atlas.Application.V2.Libraries.DataTypes;

/// <summary>
/// Update one or more data types in a library.
/// </summary>
public record UpdateLibraryDataTypesCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<DataTypeUpdateItem> Items
) : ICommand<IReadOnlyList<Selravo.Atlas.Infrastructure.Persistence.Models.CompoundPropertyType>>;

internal sealed class UpdateLibraryDataTypesCommandHandler
    : ICommandHandler<UpdateLibraryDataTypesCommand, IReadOnlyList<Selravo.Atlas.Infrastructure.Persistence.Models.CompoundPropertyType>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public UpdateLibraryDataTypesCommandHandler(IAtlasWriteOrchestrator orchestrator) => _orchestrator = orchestrator;

    public async Task<Result<IReadOnlyList<Selravo.Atlas.Infrastructure.Persistence.Models.CompoundPropertyType>>> Handle(
        UpdateLibraryDataTypesCommand request, CancellationToken ct)
    {
        // A non-null value from RejectEmpty is an error, and the handler returns it as a failure
        // before any orchestrator call, so no commit is attempted.
        var empty = BatchWriter.RejectEmpty(request.Items, "data types");
        if (empty is not null) return Result.Failure<IReadOnlyList<Selravo.Atlas.Infrastructure.Persistence.Models.CompoundPropertyType>>(empty);

        // The mutate callback receives the write context p and updates each item by name on
        // p.Ontology. The commit message is built from the same item list.
        return await _orchestrator.ExecuteLibraryWriteAsync(
            request.Library, request.Branch, request.Author,
            commitMessage: DataTypeBatchCommitMessage.Update(request.Items),
            mutate: p => BatchWriter.Apply(request.Items, item => DataTypeWriter.Update(p.Ontology, request.Library, item.Name, item.Update)),
            ct: ct);
    }
}
