/*
 * Adds a batch of property definitions to one domain on one branch as a single orchestrated write.
 * The handler refuses an empty batch up front. Otherwise it gives the orchestrator the author, a
 * commit message built from the items, and a callback that creates each item in the ontology of
 * the persistence the orchestrator supplies.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Properties;

public record AddDomainPropertiesCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<AddPropertyRequest> Items) : ICommand<IReadOnlyList<PropertyDefinition>>;

internal sealed class AddDomainPropertiesCommandHandler : ICommandHandler<AddDomainPropertiesCommand, IReadOnlyList<PropertyDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public AddDomainPropertiesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public async Task<Result<IReadOnlyList<PropertyDefinition>>> Handle(AddDomainPropertiesCommand request, CancellationToken ct)
    {
        // An empty item list fails here, before the orchestrator is called, so no write is
        // started.
        if (BatchWriter.RejectEmpty(request.Items, "properties") is { } noop)
            return Result.Failure<IReadOnlyList<PropertyDefinition>>(noop);

        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain, request.Branch, request.Author,
            PropertyBatchCommitMessage.Add(request.Items),
            persistence => BatchWriter.Apply(
                request.Items,
                item => PropertyWriter.Create(persistence.Ontology, request.Domain, item)),
            ct);
    }
}
