/*
 * Handles the add-properties command by turning each request item into a property definition
 * inside one library write. A non-empty check runs first. Then the orchestrator is given the
 * library, branch, author and a commit message built from the items, and it supplies the
 * persistence handle the per-item writer needs.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Properties;

internal sealed class AddLibraryPropertiesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<AddLibraryPropertiesCommand, IReadOnlyList<PropertyDefinition>>
{
    public async Task<Result<IReadOnlyList<PropertyDefinition>>> Handle(
        AddLibraryPropertiesCommand request,
        CancellationToken ct)
    {
        // A non-null error here ends the handler before the orchestrator is called, so a rejected
        // batch opens no write and produces no commit.
        Error? rejected = BatchWriter.RejectEmpty(request.Items, "properties");
        if (rejected is not null)
            return Result.Failure<IReadOnlyList<PropertyDefinition>>(rejected);

        // The commit message is built from the whole item list before any item is applied. The
        // lambda only runs once the orchestrator hands over the persistence.
        return await orchestrator.ExecuteLibraryWriteAsync(
            request.Library, request.Branch, request.Author,
            PropertyBatchCommitMessage.Add(request.Items),
            persistence => BatchWriter.Apply(request.Items,
                item => PropertyWriter.Create(persistence.Ontology, request.Library, item)),
            ct);
    }
}
