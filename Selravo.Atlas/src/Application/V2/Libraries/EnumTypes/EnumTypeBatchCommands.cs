/*
 * Handles a batch request to add enumeration types to a library on a branch. The handler screens
 * the item list with BatchWriter.RejectEmpty and fails straight away if that yields an error.
 * Otherwise it asks the orchestrator for one library write, labelled with a commit message built
 * from the items, in which BatchWriter.Apply runs EnumTypeWriter.Create for each item against the
 * persistence's Ontology.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.EnumTypes;

/// <summary>
///   Adds every supplied enumeration type in a single library write; an empty batch is rejected.
/// </summary>
public record AddLibraryEnumTypesCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<AddEnumTypeRequest> Items) : ICommand<IReadOnlyList<EnumerationType>>;

internal sealed class AddLibraryEnumTypesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<AddLibraryEnumTypesCommand, IReadOnlyList<EnumerationType>>
{
    public async Task<Result<IReadOnlyList<EnumerationType>>> Handle(
        AddLibraryEnumTypesCommand request,
        CancellationToken ct)
    {
        // A non-null value means the batch cannot proceed, and returning here means an empty list
        // never reaches ExecuteLibraryWriteAsync, so no write is attempted.
        var reject = BatchWriter.RejectEmpty(request.Items, "enum types");
        if (reject is not null)
        {
            return Result.Failure<IReadOnlyList<EnumerationType>>(reject);
        }

        return await orchestrator.ExecuteLibraryWriteAsync<IReadOnlyList<EnumerationType>>(
            request.Library,
            request.Branch,
            request.Author,
            EnumTypeBatchCommitMessage.Add(request.Items),
            persistence => BatchWriter.Apply(
                request.Items,
                item => EnumTypeWriter.Create(persistence.Ontology, request.Library, item)),
            ct);
    }
}
