using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Properties;

/// <summary>
/// Bulk property update.
/// Sibling of <c>UpdateLibraryPropertyCommand</c> (the single-item route).
///
/// <para>
/// Atomic at any cardinality: one commit, one persist, all items visible
/// in git history together. Validation failure on ANY item rejects the
/// whole batch with 0 changes committed.
/// </para>
///
/// <para>
/// Wire envelope: <c>{ Items: [ { Name, Update }, ... ] }</c>. The
/// <see cref="Items"/> list holds <see cref="PropertyUpdateItem"/>
/// records — Name + PropertyUpdate per item.
/// </para>
/// </summary>
public record UpdateLibraryPropertiesCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<PropertyUpdateItem> Items
) : ICommand<IReadOnlyList<PropertyDefinition>>;

/// <summary>
/// Atomic bulk-update handler for node properties.
/// <para>
/// Delegates the persist+commit lifecycle to <see cref="IAtlasWriteOrchestrator"/>.
/// </para>
/// </summary>
internal sealed class UpdateLibraryPropertiesCommandHandler : ICommandHandler<UpdateLibraryPropertiesCommand, IReadOnlyList<PropertyDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public UpdateLibraryPropertiesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    /// <summary>
    /// Handles a bulk property update as a single library write, so every item in the batch shares
    /// one commit message and one persist step.
    /// </summary>
    public async Task<Result<IReadOnlyList<PropertyDefinition>>> Handle(
        UpdateLibraryPropertiesCommand request, CancellationToken ct)
    {
        // An empty item list is refused before the orchestrator is reached, so a request with no
        // items never opens a write or produces an empty commit.
        var emptyError = BatchWriter.RejectEmpty(request.Items, "properties");
        if (emptyError is not null)
            return Result.Failure<IReadOnlyList<PropertyDefinition>>(emptyError);

        // The commit message comes from the whole item list and is built before any item is
        // applied, so it describes the request rather than its outcome.
        return await _orchestrator.ExecuteLibraryWriteAsync(
            request.Library, request.Branch, request.Author,
            PropertyBatchCommitMessage.Update(request.Items),
            persistence =>
                BatchWriter.Apply(
                    request.Items,
                    item => PropertyWriter.Update(
                        persistence.Ontology, request.Library, item.Name, item.Update)),
            ct);
    }
}
