/*
 * Looks up one dataset by name in the historian and copies its purge and late-data settings, along
 * with its size, count and age figures, into the shared Dataset type. It returns a not-found
 * failure when the historian returns null.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Shared;
using Selravo.Storage;
using Dataset = Selravo.Historian.Shared.Dataset;

namespace Selravo.Historian.Application.Datasets;

/// <summary>
/// Retrieves data from the historian based on the specified query parameters.
/// </summary>
internal sealed class GetDatasetQueryHandler(IHistorian historian) : IQueryHandler<GetDatasetQuery, Dataset>
{
    private readonly IHistorian _historian = historian;

    public async Task<Result<Dataset>> Handle(GetDatasetQuery request, CancellationToken cancellationToken)
    {
        var dataset = await _historian.GetDatasetAsync(request.Dataset);

        if (dataset == null)
        {
            return Result.Failure<Dataset>(DatasetErrors.DatasetNotFound(request.Dataset));
        }

        // The new Dataset is returned directly and converted implicitly to a successful Result.
        return new Dataset()
        {
            Name = dataset.Name,
            PurgeAge = dataset.PurgeAge,
            PurgeSize = dataset.PurgeSize,
            LateDataTolerance = dataset.LateDataTolerance,
            LateDataAge = dataset.LateDataAge,
            Size = dataset.Size,
            Count = dataset.Count,
            Age = dataset.Age
        };
    }
}
