/*
 * Handles a command that writes a batch of timestamp-value-quality points for one tag into a
 * dataset. An empty batch returns success with nothing written. Otherwise the dataset comes from
 * the historian's CreateDatasetAsync, and a null there fails as not found. Each point is then
 * converted to the storage type and written in one AddTVQs call, whose counts of accepted and
 * dropped points (by clock skew, purge point and late-data age) become the WriteResult.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Shared;
using Selravo.Storage.Domain;
using TVQ = Selravo.Storage.Domain.TVQ;

namespace Selravo.Historian.Application.Data;

internal sealed class AddTVQsCommandHandler(IHistorian historian, IMediator mediator)
    : ICommandHandler<AddTVQsCommand, WriteResult>
{
    private readonly IHistorian _historian = historian;
    private readonly IMediator _mediator = mediator;

    public async Task<Result<WriteResult>> Handle(AddTVQsCommand request, CancellationToken cancellationToken)
    {
        // If no TVQs provided, return success with 0 accepted and 0 dropped
        if (request.TVQs.Count == 0)
        {
            return Result.Success(new WriteResult());
        }

        var dataset = await _historian.CreateDatasetAsync(request.Dataset);
        if (dataset == null)
        {
            return Result.Failure<WriteResult>(DatasetErrors.DatasetNotFound(request.Dataset));
        }

        // Execute the batch write with maximum detail
        var tvqs = request.TVQs.Select(ToDomain).ToList();
        // The dataset decides which points it accepts; this handler only copies its counts.
        var result = dataset.AddTVQs(request.Tagname, tvqs);

        return Result.Success(new WriteResult
        {
            Accepted = result.Accepted,
            Dropped = new WriteDrops
            {
                ClockSkew = result.DroppedClockSkew,
                PastPurgePoint = result.DroppedPastPurgePoint,
                PastLateDataAge = result.DroppedPastLateDataAge
            }
        });
    }

    /// <summary>
    /// Copies timestamp, value and quality unchanged into the storage-domain TVQ named by the alias
    /// above.
    /// </summary>
    private static TVQ ToDomain(Shared.TVQ tvq)
    {
        return new TVQ(tvq.Timestamp, tvq.Value!, tvq.Quality);
    }
}
