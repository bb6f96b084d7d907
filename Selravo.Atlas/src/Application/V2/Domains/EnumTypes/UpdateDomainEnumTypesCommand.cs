/*
 * Updates enum types in a domain as one orchestrated write. Each item pairs a type Name with its
 * Update. Once the item list passes RejectEmpty, the orchestrator gets a commit message built from
 * all items and a mutation in which BatchWriter.Apply calls EnumTypeWriter.Update for each item
 * against the supplied ontology.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
namespace Selravo.Atlas.Application.V2.Domains.EnumTypes;

public record UpdateDomainEnumTypesCommand(
    string Domain,
    string? Branch,
    CommitIdentity Author,
    IReadOnlyList<EnumTypeUpdateItem> Items)
    : ICommand<IReadOnlyList<EnumerationType>>;

internal sealed class UpdateDomainEnumTypesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<UpdateDomainEnumTypesCommand, IReadOnlyList<EnumerationType>>
{
    public async Task<Result<IReadOnlyList<EnumerationType>>> Handle(
        UpdateDomainEnumTypesCommand request,
        CancellationToken ct)
    {
        // A non-null rejection returns a failure here, so no write is started and no commit
        // message is built.
        if (BatchWriter.RejectEmpty(request.Items, "enum types") is { } rejected)
        {
            return Result.Failure<IReadOnlyList<EnumerationType>>(rejected);
        }

        return await orchestrator.ExecuteDomainWriteAsync(
            domain: request.Domain,
            branch: request.Branch,
            author: request.Author,
            commitMessage: EnumTypeBatchCommitMessage.Update(request.Items),
            mutate: persistence => BatchWriter.Apply(
                request.Items,
                item => EnumTypeWriter.Update(persistence.Ontology, request.Domain, item.Name,
                    item.Update)),
            ct: ct);
    }
}
