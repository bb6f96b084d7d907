using Microsoft.Extensions.Configuration;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Background;
using Selravo.Explorer.Services;

namespace Selravo.Explorer.Application.Sources;

/// <summary>
/// Tears an enabled source down and deploys it again now, on a fresh retry ladder.
/// </summary>
public sealed record RedeploySourceCommand(string Id) : ICommand;

internal sealed class RedeploySourceHandler(
    SourceConfigService config,
    SourceSupervisor supervisor,
    IConfiguration configuration)
    : ICommandHandler<RedeploySourceCommand>
{
    public async Task<Result> Handle(RedeploySourceCommand command, CancellationToken ct)
    {
        var rec = config.GetSourceRecord(command.Id);
        if (rec is null)
            return Result.Failure(Error.EntityNotFound(nameof(Shared.Source), command.Id));

        // A disabled source is not deployed; the next reconcile would only tear it down again.
        if (!rec.Enabled)
            return Result.Failure(Error.EntityInvalidOperation(nameof(Shared.Source), $"source '{command.Id}' is disabled; enable it to deploy it."));

        // The deploy is not tied to the request: it records its own outcome.
        await supervisor.RedeployAsync(
            SetSourceEnabledHandler.ToSourceRecord(rec, config, configuration), CancellationToken.None);
        return Result.Success();
    }
}
