namespace Selravo.Atlas.Application.V2.Domains.Nodes;

using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;


/// <summary>
/// Adds many entity types to one domain ontology, each with its optional property attachments, as a single commit.
/// </summary>
/// <param name="Domain">The target domain name.</param>
/// <param name="Branch">The domain branch to write on.</param>
/// <param name="Author">The commit author.</param>
/// <param name="Items">The entity type definitions to add.</param>
public record AddDomainEntityTypesCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<AddEntityTypeRequest> Items) : ICommand<IReadOnlyList<NodeDefinition>>;

/// <summary>Handles <see cref="AddDomainEntityTypesCommand"/>.</summary>
internal sealed class AddDomainEntityTypesCommandHandler : ICommandHandler<AddDomainEntityTypesCommand, IReadOnlyList<NodeDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    /// <summary>Initializes a new instance of the <see cref="AddDomainEntityTypesCommandHandler"/> class.</summary>
    public AddDomainEntityTypesCommandHandler(IAtlasWriteOrchestrator orchestrator) => _orchestrator = orchestrator;
    /// <summary>Handles the command.</summary>
    public async Task<Result<IReadOnlyList<NodeDefinition>>> Handle(AddDomainEntityTypesCommand request, CancellationToken ct)
    {
        // An empty batch is refused before the write starts, so no commit is made for it.
        Error? rejected = BatchWriter.RejectEmpty(request.Items, "entity types");
        if (rejected is not null)
        {
            return Result.Failure<IReadOnlyList<NodeDefinition>>(rejected);
        }
        // Every entity type and its optional attachments are created inside one orchestrated
        // write, so the batch lands as one commit by the given author.
        Result<IReadOnlyList<NodeDefinition>> applied = await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain, request.Branch, request.Author, EntityTypeBatchCommitMessage.Add(request.Items),
            (persistence) => BatchWriter.Apply(request.Items, (item) => EntityTypeWriter.CreateWithAttachments(persistence.Ontology, request.Domain, item)), ct);
        // The orchestrator's result is passed back as it is, success or failure.
        return applied;
    }
}
