using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Nodes;

/// <summary>
/// Bulk entity-type add. Parallel to <c>AddLibraryNodeCommand</c> but with
/// the entity-type semantics: each item lands as a Type with attached
/// schema refs.
///
/// <para>
/// All-or-nothing in one commit. Per-item schema refs are described by
/// <c>AddEntityTypeRequest</c>; violations found by
/// <c>EntityTypeWriter.CreateWithAttachments</c> surface as a single
/// rejected batch.
/// </para>
///
/// <para>
/// Wire body: <c>{ Items: [ {Name, Parent, ...}, ... ] }</c>.
/// </para>
/// </summary>
public record AddLibraryEntityTypesCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<AddEntityTypeRequest> Items
) : ICommand<IReadOnlyList<NodeDefinition>>;

/// <summary>
/// Atomic bulk-add handler for entity types.
/// <para>
/// Delegates the persist+commit lifecycle to <see cref="IAtlasWriteOrchestrator"/>.
/// </para>
/// </summary>
internal sealed class AddLibraryEntityTypesCommandHandler : ICommandHandler<AddLibraryEntityTypesCommand, IReadOnlyList<NodeDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public AddLibraryEntityTypesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    /// <summary>
    /// Handles a bulk entity-type add as a single library write, with each item created together
    /// with its schema attachments.
    /// </summary>
    public async Task<Result<IReadOnlyList<NodeDefinition>>> Handle(
        AddLibraryEntityTypesCommand request, CancellationToken ct)
    {
        // A request with no items is rejected up front, so no write is started and no empty commit
        // is made.
        var emptyError = BatchWriter.RejectEmpty(request.Items, "entity types");
        if (emptyError is not null)
            return Result.Failure<IReadOnlyList<NodeDefinition>>(emptyError);

        // The commit message is derived from the requested items before anything is applied, and
        // all items then share that one commit.
        return await _orchestrator.ExecuteLibraryWriteAsync(
            request.Library, request.Branch, request.Author,
            EntityTypeBatchCommitMessage.Add(request.Items),
            persistence =>
                BatchWriter.Apply(
                    request.Items,
                    item => EntityTypeWriter.CreateWithAttachments(
                        persistence.Ontology, request.Library, item)),
            ct);
    }
}
