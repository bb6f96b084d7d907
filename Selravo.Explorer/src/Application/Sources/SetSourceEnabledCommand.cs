using Microsoft.Extensions.Configuration;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Configuration;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Background;
using Selravo.Explorer.Migration.Sources;
using Selravo.Explorer.Services;

namespace Selravo.Explorer.Application.Sources;

/// <summary>
/// Enables (deploys) or disables (undeploys) a source. With <paramref name="Wait"/> the command
/// returns once the source's deploy/undeploy has settled, or after <see cref="SetSourceEnabledHandler.WaitLimit"/>.
/// </summary>
public sealed record SetSourceEnabledCommand(string Id, bool Enabled, bool Wait) : ICommand;

internal sealed class SetSourceEnabledHandler(
    SourceConfigService config,
    SourceSupervisor supervisor,
    IConfiguration configuration)
    : ICommandHandler<SetSourceEnabledCommand>
{
    internal static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(20);

    public async Task<Result> Handle(SetSourceEnabledCommand command, CancellationToken ct)
    {
        var rec = config.GetSourceRecord(command.Id);
        if (rec is null)
            return Result.Failure(Error.EntityNotFound(nameof(Shared.Source), command.Id));

        Task settled;
        if (command.Enabled && rec.Enabled)
        {
            // Already enabled: "start" means retry now, on a fresh retry ladder, unless it is up.
            settled = supervisor.RetryUnlessUpAsync(ToSourceRecord(rec, config, configuration));
        }
        else
        {
            // The config change reconciles synchronously into the supervisor's per-id queue.
            var result = await config.SetEnabledAsync(command.Id, command.Enabled, ct);
            if (result.IsFailure)
                return result;
            settled = supervisor.SettledAsync(command.Id);
        }

        if (command.Wait)
            await Task.WhenAny(settled, Task.Delay(WaitLimit, ct));

        return Result.Success();
    }

    /// <summary>
    /// The supervisor's view of a stored source, hashed the way the worker hashes it.
    /// </summary>
    internal static SourceRecord ToSourceRecord(SourceRecordView rec, SourceConfigService config, IConfiguration configuration) =>
        new(rec.Id, rec.Name, rec.Type, rec.Enabled,
            ExplorerWorker.ConfigHash(config.GetSourceConfigJson(rec.Id),
                () => PulseConnection.HostIdentity(configuration, HostPulseIdentityFactory.Product)));
}
