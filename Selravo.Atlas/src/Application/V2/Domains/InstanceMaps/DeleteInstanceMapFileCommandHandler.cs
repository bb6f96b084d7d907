/*
 * Removes one instance-map file inside an orchestrated domain write whose commit message names the
 * file. The write delegate checks that the file exists, then deletes it through the same
 * persistence view. The delegate returns a typed Result<bool> only to fit the orchestrator's
 * signature, and the outcome is reduced to an untyped Result at the end.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.InstanceMaps;

/// <summary>
/// Handles <see cref="DeleteInstanceMapFileCommand"/>. The existence probe is the path-free
/// <c>FileExists(fileName)</c>; a missing file yields a not-found failure and no commit.
/// </summary>
internal sealed class DeleteInstanceMapFileCommandHandler : ICommandHandler<DeleteInstanceMapFileCommand>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public DeleteInstanceMapFileCommandHandler(IAtlasWriteOrchestrator orchestrator) =>
        _orchestrator = orchestrator;

    public async Task<Result> Handle(DeleteInstanceMapFileCommand request, CancellationToken ct)
    {
        var result = await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            $"Delete instance map file {request.FileName}",
            persistence =>
            {
                // Checking first turns a missing name into a typed NotFound error, so the outcome
                // does not depend on how DeleteFile treats an absent file.
                if (!persistence.InstanceMaps.FileExists(request.FileName))
                {
                    return Result.Failure<bool>(
                        new Error(
                            "InstanceMapFile.NotFound",
                            $"Instance map file '{request.FileName}' not found",
                            ErrorType.NotFound));
                }

                persistence.InstanceMaps.DeleteFile(request.FileName);
                // The true value carries no meaning and is discarded when the outcome is converted
                // below.
                return Result.Success(true);
            },
            ct);

        // The orchestrator's error passes through unchanged, for example the
        // InstanceMapFile.NotFound error built above.
        return result.IsSuccess ? Result.Success() : Result.Failure(result.Error!);
    }
}
