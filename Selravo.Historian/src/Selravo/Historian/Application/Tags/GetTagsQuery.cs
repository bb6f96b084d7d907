/*
 * Requests a dataset's tags with two optional filters, answered as tag lists keyed by string.
 */
using MediatR;

using Selravo.Core.Application.Abstractions.Queries;

using Selravo.Historian.Shared;
using Selravo.Core.Domain.Abstractions;


namespace Selravo.Historian.Application.Tags;

public record GetTagsQuery(
    string Dataset,
    string? Query = null,
    string? Contains = null
) : IQuery<Dictionary<string, List<Tag>>>;
