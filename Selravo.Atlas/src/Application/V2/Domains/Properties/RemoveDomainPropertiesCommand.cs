namespace Selravo.Atlas.Application.V2.Domains.Properties;

using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;


/// <summary>
/// Removes many properties from one domain ontology as a single commit.
/// </summary>
/// <param name="Domain">The target domain name.</param>
/// <param name="Branch">The domain branch to write on.</param>
/// <param name="Author">The commit author.</param>
/// <param name="Names">The property names to remove.</param>
public record RemoveDomainPropertiesCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<string> Names) : ICommand<IReadOnlyList<string>>;

/// <summary>Handles <see cref="RemoveDomainPropertiesCommand"/>.</summary>
internal sealed class RemoveDomainPropertiesCommandHandler : ICommandHandler<RemoveDomainPropertiesCommand, IReadOnlyList<string>>
{
    /// <summary>
    /// Every write goes through this orchestrator.
    /// </summary>
    private readonly IAtlasWriteOrchestrator _orchestrator;
    /// <summary>Initializes a new instance of the <see cref="RemoveDomainPropertiesCommandHandler"/> class.</summary>
    public RemoveDomainPropertiesCommandHandler(IAtlasWriteOrchestrator orchestrator) => _orchestrator = orchestrator;
    /// <summary>Handles the command.</summary>
    public async Task<Result<IReadOnlyList<string>>> Handle(RemoveDomainPropertiesCommand request, CancellationToken ct)
    {
        // An empty batch is refused here, before any write is started, so no empty commit is made
        // on the branch.
        Error? rejected = BatchWriter.RejectEmpty(request.Names, "property names");
        if (rejected is not null)
        {
            return Result.Failure<IReadOnlyList<string>>(rejected);
        }
        // All removals run inside one orchestrated domain write, so the whole batch becomes a
        // single commit on the chosen branch by the given author.
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain, request.Branch, request.Author, PropertyBatchCommitMessage.Remove(request.Names),
            (persistence) => BatchWriter.Apply(request.Names, (name) => PropertyWriter.Remove(persistence.Ontology, request.Domain, name)), ct);
    }
}
