using Timebase.Core.Application.Abstractions.Queries;
using Timebase.Core.Domain.Abstractions;
using Timebase.Historian.Shared;

namespace Timebase.Historian.Application.Datasets;

/// <summary>
/// It takes no parameters and returns every dataset, or an empty list.
/// </summary>
public record GetDatasetsQuery() : IQuery<List<Dataset>>;
