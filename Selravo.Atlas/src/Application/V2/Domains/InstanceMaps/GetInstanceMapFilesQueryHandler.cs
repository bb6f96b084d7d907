/*
 * Lists the instance-map file names of one domain on one branch. The read runs through the
 * orchestrator, which supplies the persistence view, and the delegate wraps GetFiles in a success
 * result.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.InstanceMaps;

/// <summary>
/// Handles <see cref="GetInstanceMapFilesQuery"/>. Reads through the path-free
/// <c>InstanceMaps.GetFiles()</c> so the domain's maps are listed as stored.
/// </summary>
internal sealed class GetInstanceMapFilesQueryHandler
    : IQueryHandler<GetInstanceMapFilesQuery, IEnumerable<string>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetInstanceMapFilesQueryHandler(IAtlasWriteOrchestrator orchestrator) =>
        _orchestrator = orchestrator;

    /// <summary>
    /// The delegate itself cannot fail, so any failure comes from the orchestrator's read handling.
    /// The sequence from GetFiles is returned without sorting or filtering here.
    /// </summary>
    public async Task<Result<IEnumerable<string>>> Handle(
        GetInstanceMapFilesQuery request,
        CancellationToken ct) =>
        await _orchestrator.ExecuteDomainReadAsync(
            request.Domain,
            request.Branch,
            persistence => Result.Success(persistence.InstanceMaps.GetFiles()),
            ct);
}
