/*
 * Forwards a request to add a source, with its type, name and raw JSON details, to the source
 * orchestrator and returns the orchestrator's result unchanged.
 */
using System.Text.Json;
using FluentValidation;
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Providers.Orchestrators;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Application.Sources;

/// <summary>
/// Details is passed on as raw JSON and is not read here.
/// </summary>
public record AddSourceCommand(string Type, string Name, JsonElement Details) : ICommand<Shared.Source>;

internal sealed class AddSourceHandler(SourceOrchestrator orchestrator)
    : ICommandHandler<AddSourceCommand, Shared.Source>
{
    public Task<Result<Shared.Source>> Handle(AddSourceCommand command, CancellationToken ct)
    {
        return orchestrator.AddAsync(command.Type, command.Name, command.Details, ct);
    }
}
