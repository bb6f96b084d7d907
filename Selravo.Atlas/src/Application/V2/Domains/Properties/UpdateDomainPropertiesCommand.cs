namespace Selravo.Atlas.Application.V2.Domains.Properties;

using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;


/// <summary>
/// Updates many properties in one domain ontology as a single commit.
/// </summary>
/// <param name="Domain">The target domain name.</param>
/// <param name="Branch">The domain branch to write on.</param>
/// <param name="Author">The commit author.</param>
/// <param name="Items">The property updates keyed by name.</param>
public record UpdateDomainPropertiesCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<PropertyUpdateItem> Items) : ICommand<IReadOnlyList<PropertyDefinition>>;

/// <summary>Handles <see cref="UpdateDomainPropertiesCommand"/>.</summary>
internal sealed class UpdateDomainPropertiesCommandHandler : ICommandHandler<UpdateDomainPropertiesCommand, IReadOnlyList<PropertyDefinition>>
{
    /// <summary>
    /// Every write goes through this orchestrator.
    /// </summary>
    private readonly IAtlasWriteOrchestrator _orchestrator;
    /// <summary>Initializes a new instance of the <see cref="UpdateDomainPropertiesCommandHandler"/> class.</summary>
    public UpdateDomainPropertiesCommandHandler(IAtlasWriteOrchestrator orchestrator) => _orchestrator = orchestrator;
    /// <summary>Handles the command.</summary>
    public async Task<Result<IReadOnlyList<PropertyDefinition>>> Handle(UpdateDomainPropertiesCommand request, CancellationToken ct)
    {
        // An empty item list is refused before the orchestrator runs, so no empty commit is made.
        Error? rejected = BatchWriter.RejectEmpty(request.Items, "properties");
        if (rejected is not null)
        {
            return Result.Failure<IReadOnlyList<PropertyDefinition>>(rejected);
        }
        // The commit message is built from the full item list up front, and every update is
        // applied within this one write, giving a single commit for the batch.
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain, request.Branch, request.Author, PropertyBatchCommitMessage.Update(request.Items),
            (persistence) => BatchWriter.Apply(request.Items, (item) => PropertyWriter.Update(persistence.Ontology, request.Domain, item.Name, item.Update)), ct);
    }
}
