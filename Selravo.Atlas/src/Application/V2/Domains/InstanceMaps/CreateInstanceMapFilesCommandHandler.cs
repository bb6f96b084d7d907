using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.InstanceMaps;

/// <summary>
/// Handles an instance-map file batch-create: every name lands in one commit (all-or-nothing).
/// Delegates to <see cref="InstanceMapWriter"/> for each file. Validation runs inside the
/// orchestrated write before commit, so a failure leaves no commit behind.
/// </summary>
internal sealed class CreateInstanceMapFilesCommandHandler
    : ICommandHandler<CreateInstanceMapFilesCommand, IReadOnlyList<string>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public CreateInstanceMapFilesCommandHandler(IAtlasWriteOrchestrator orchestrator) =>
        _orchestrator = orchestrator;

    public async Task<Result<IReadOnlyList<string>>> Handle(
        CreateInstanceMapFilesCommand request,
        CancellationToken ct)
    {
        // An empty batch is rejected before the orchestrator runs, so no write is started and no
        // empty commit can be produced.
        var empty = BatchWriter.RejectEmpty(request.FileNames, "instance map file names");
        if (empty is not null)
        {
            return Result.Failure<IReadOnlyList<string>>(empty);
        }

        // Every file name is applied inside one orchestrated write, so a failure on any name means
        // none of the batch is committed.
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            InstanceMapBatchCommitMessage.CreateFiles(request.FileNames),
            persistence => BatchWriter.Apply(
                request.FileNames,
                fileName => InstanceMapWriter.CreateFile(persistence.InstanceMaps, fileName)),
            ct);
    }
}
