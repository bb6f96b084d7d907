/*
 * Query with no parameters asking for every dataset the historian holds.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Application.Datasets;

public record GetDatasetsQuery() : IQuery<List<Dataset>>;
