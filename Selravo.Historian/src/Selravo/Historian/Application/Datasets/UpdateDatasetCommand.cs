/*
 * Applies a partial settings patch to a named dataset. The handler looks the dataset up through
 * the historian and fails with DatasetNotFound if it is missing. Otherwise it calls one setter for
 * each patch field that holds a value, in a fixed order.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Application.Datasets;

public record UpdateDatasetCommand(string Dataset, DatasetPatch DatasetInfo) : ICommand;

internal sealed class UpdateDatasetCommandHandler : ICommandHandler<UpdateDatasetCommand>
{
    private readonly IHistorian _historian;

    public UpdateDatasetCommandHandler(IHistorian historian)
    {
        _historian = historian;
    }

    public async Task<Result> Handle(UpdateDatasetCommand request, CancellationToken cancellationToken)
    {
        var dataset = await _historian.GetDatasetAsync(request.Dataset);

        if (dataset is null)
        {
            return Result.Failure(DatasetErrors.DatasetNotFound(request.Dataset));
        }

        // Only fields that carry a value reach their setter, and any other setting is left as it
        // is, so a patch with no values still returns success.
        if (request.DatasetInfo.PurgeAge is ushort pAge)
        {
            await dataset.SetPurgeAgeAsync(pAge);
        }

        if (request.DatasetInfo.PurgeSize is ushort pSize)
        {
            await dataset.SetPurgeSizeAsync(pSize);
        }

        if (request.DatasetInfo.LateDataTolerance is uint lT)
        {
            await dataset.SetLateDataToleranceAsync(lT);
        }

        if (request.DatasetInfo.LateDataAge is ushort lA)
        {
            await dataset.SetLateDataAgeAsync(lA);
        }

        // The setters are awaited one after another, so if a later one throws, the earlier changes
        // are not undone here.
        return Result.Success();
    }
}
