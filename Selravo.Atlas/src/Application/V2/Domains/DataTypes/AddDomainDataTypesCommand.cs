/*
 * Adds a batch of data types to a domain, optionally naming a branch, by handing one mutation to
 * the write orchestrator. The handler checks the item list first. It then builds a commit message
 * from all items and lets BatchWriter.Apply run DataTypeWriter.Create for each item against the
 * ontology of the persistence the orchestrator supplies.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
namespace Selravo.Atlas.Application.V2.Domains.DataTypes;

public record AddDomainDataTypesCommand(
    string Domain,
    string? Branch,
    CommitIdentity Author,
    IReadOnlyList<AddDataTypeRequest> Items)
    : ICommand<IReadOnlyList<CompoundPropertyType>>;

internal sealed class AddDomainDataTypesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<AddDomainDataTypesCommand, IReadOnlyList<CompoundPropertyType>>
{
    public async Task<Result<IReadOnlyList<CompoundPropertyType>>> Handle(
        AddDomainDataTypesCommand request,
        CancellationToken ct)
    {
        // A non-null result from RejectEmpty ends the call as a failure before the orchestrator is
        // called.
        if (BatchWriter.RejectEmpty(request.Items, "data types") is { } rejected)
        {
            return Result.Failure<IReadOnlyList<CompoundPropertyType>>(rejected);
        }

        return await orchestrator.ExecuteDomainWriteAsync(
            domain: request.Domain,
            branch: request.Branch,
            author: request.Author,
            commitMessage: DataTypeBatchCommitMessage.Add(request.Items),
            mutate: persistence => BatchWriter.Apply(
                request.Items,
                item => DataTypeWriter.Create(persistence.Ontology, request.Domain, item)),
            ct: ct);
    }
}
