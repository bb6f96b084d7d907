/*
 * Handles the remove command the same way the add handler works. A non-empty check on the names
 * comes first. The orchestrator then runs one library write with a commit message built from the
 * names. Each name is passed to the property writer, and the batch result is a list of strings.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Properties;

internal sealed class RemoveLibraryPropertiesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<RemoveLibraryPropertiesCommand, IReadOnlyList<string>>
{
    public async Task<Result<IReadOnlyList<string>>> Handle(
        RemoveLibraryPropertiesCommand request,
        CancellationToken ct)
    {
        // An error here returns before the orchestrator is called, so no write or commit happens
        // for a rejected name list.
        Error? rejected = BatchWriter.RejectEmpty(request.Names, "property names");
        if (rejected is not null)
            return Result.Failure<IReadOnlyList<string>>(rejected);

        // The explicit `<string, string>` type arguments fix the batch input as names and the
        // output as strings, matching the command's result type.
        return await orchestrator.ExecuteLibraryWriteAsync(
            request.Library, request.Branch, request.Author,
            PropertyBatchCommitMessage.Remove(request.Names),
            persistence => BatchWriter.Apply<string, string>(request.Names,
                name => PropertyWriter.Remove(persistence.Ontology, request.Library, name)),
            ct);
    }
}
