/*
 * Records a dataset status sample by adding null entries carrying the sample's timestamp and
 * quality to the named dataset, unless the quality is exactly 192.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Application.Datasets;

public record UpdateDatasetStatusCommand(string Dataset, TVQ Status) : ICommand;

internal sealed class UpdateDatasetStatusCommandHandler : ICommandHandler<UpdateDatasetStatusCommand>
{
    private readonly IHistorian _historian;

    public UpdateDatasetStatusCommandHandler(IHistorian historian)
    {
        _historian = historian;
    }

    public async Task<Result> Handle(UpdateDatasetStatusCommand request, CancellationToken cancellationToken)
    {
        // This check runs before the lookup, so a quality of 192 returns success even for a
        // dataset name that does not exist.
        if (request.Status.Quality == 192)
        {
            return Result.Success();
        }

        Selravo.Storage.Dataset? dataset = await _historian.GetDatasetAsync(request.Dataset);

        if (dataset is null)
        {
            return Result.Failure(DatasetErrors.DatasetNotFound(request.Dataset));
        }

        // The value part of the sample is not used; only its timestamp and quality are passed on.
        dataset.AddNullTVQs(request.Status.Timestamp, request.Status.Quality);

        return Result.Success();
    }
}
