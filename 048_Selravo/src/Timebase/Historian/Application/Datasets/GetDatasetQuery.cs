using Timebase.Core.Application.Abstractions.Queries;
using Timebase.Core.Domain.Abstractions;
using Timebase.Historian.Shared;

namespace Timebase.Historian.Application.Datasets;

/// <summary>
/// Dataset is the name to look up. An unknown name yields DatasetNotFound.
/// </summary>
public record GetDatasetQuery(string Dataset) : IQuery<Dataset>;
