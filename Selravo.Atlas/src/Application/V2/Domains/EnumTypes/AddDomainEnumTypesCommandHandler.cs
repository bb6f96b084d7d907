/*
 * Adds a batch of enum types to a domain branch as one orchestrated write. An empty batch fails
 * early; otherwise the orchestrator runs the mutation under a commit message built from the items.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.EnumTypes;

internal sealed class AddDomainEnumTypesCommandHandler(
    IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<AddDomainEnumTypesCommand, IReadOnlyList<EnumerationType>>
{
    public async Task<Result<IReadOnlyList<EnumerationType>>> Handle(AddDomainEnumTypesCommand request, CancellationToken ct)
    {
        // A non-null rejection short-circuits, so an empty batch never reaches the orchestrator.
        if (BatchWriter.RejectEmpty(request.Items, "enum types") is { } rejection)
        {
            return Result.Failure<IReadOnlyList<EnumerationType>>(rejection);
        }

        // BatchWriter.Apply runs EnumTypeWriter.Create for each item against the persistence
        // ontology, scoped to the request's domain.
        return await orchestrator.ExecuteDomainWriteAsync(
            request.Domain, request.Branch, request.Author,
            commitMessage: EnumTypeBatchCommitMessage.Add(request.Items),
            mutate: persistence => BatchWriter.Apply(
                request.Items,
                item => EnumTypeWriter.Create(persistence.Ontology, request.Domain, item)),
            ct);
    }
}
