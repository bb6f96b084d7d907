/*
 * Query asking for one dataset's settings and statistics by its name.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Application.Datasets;

public record GetDatasetQuery(string Dataset) : IQuery<Dataset>;
