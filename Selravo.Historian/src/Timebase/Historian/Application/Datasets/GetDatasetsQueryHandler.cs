/*
 * Lists every dataset from the historian and copies each one's settings, size, count and age into
 * the shared Dataset type.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Shared;
using Selravo.Storage;
using Dataset = Selravo.Historian.Shared.Dataset;

namespace Selravo.Historian.Application.Datasets;

/// <summary>
/// Retrieves data from the historian based on the specified query parameters.
/// </summary>
internal sealed class GetDatasetsQueryHandler(IHistorian historian) : IQueryHandler<GetDatasetsQuery, List<Dataset>>
{
    private readonly IHistorian _historian = historian;

    public async Task<Result<List<Dataset>>> Handle(GetDatasetsQuery request, CancellationToken cancellationToken)
    {
        // A null list from the historian becomes an empty collection, so the result is an empty
        // success rather than a failure.
        var datasets = await _historian.GetDatasetsAsync() ?? [];

        // The list keeps the historian's order and is converted implicitly to a successful Result.
        return datasets.Select(d => new Dataset()
        {
            Name = d.Name,
            PurgeAge = d.PurgeAge,
            PurgeSize = d.PurgeSize,
            LateDataTolerance = d.LateDataTolerance,
            LateDataAge = d.LateDataAge,
            Size = d.Size,
            Count = d.Count,
            Age = d.Age
        }).ToList();
    }
}
