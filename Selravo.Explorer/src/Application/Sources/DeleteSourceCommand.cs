/*
 * Forwards a request to delete the source with the given id to the source orchestrator and returns
 * its result as is, so success or failure is decided there.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Providers.Orchestrators;

namespace Selravo.Explorer.Application.Sources;

public record DeleteSourceCommand(string Id) : ICommand;

internal sealed class DeleteSourceHandler(SourceOrchestrator orchestrator)
    : ICommandHandler<DeleteSourceCommand>
{
    public Task<Result> Handle(DeleteSourceCommand command, CancellationToken ct)
    {
        return orchestrator.DeleteAsync(command.Id, ct);
    }
}
