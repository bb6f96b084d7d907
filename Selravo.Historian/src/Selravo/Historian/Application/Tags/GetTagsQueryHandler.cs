/*
 * Looks up the requested dataset and runs all of its tags through the query filter. It splits the
 * matches into a "User" list of Instance tags and a "System" list of System tags, and maps each
 * one to the shared Tag shape. A dataset that cannot be found yields a DatasetNotFound failure
 * instead.
 */
using MediatR;

using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Query.Execution;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Shared;
using Selravo.Storage;
using Dataset = Selravo.Storage.Dataset;

 namespace Selravo.Historian.Application.Tags;

internal sealed class GetTagsQueryHandler : IQueryHandler<GetTagsQuery, Dictionary<string, List<Tag>>>
{
    private readonly IHistorian _historian;
    private readonly IQueryFilter<TagInfo> _queryFilter;

    public GetTagsQueryHandler(
        IHistorian historian, 
        IQueryFilter<TagInfo> queryFilter)
    {
        _historian = historian;
        _queryFilter = queryFilter;
    }

    public async Task<Result<Dictionary<string, List<Tag>>>> Handle(GetTagsQuery request, CancellationToken cancellationToken)
    {
        Dataset? dataset = await _historian.GetDatasetAsync(request.Dataset);
        if (dataset is null)
        {
            return Result.Failure<Dictionary<string, List<Tag>>>(DatasetErrors.DatasetNotFound(request.Dataset));
        }

        // Query wins when both are set, so Contains is used only when Query is null, and null
        // reaches the filter when both are.
        var query = request.Query ?? request.Contains;
        var allTags = dataset.GetTags(null);

        // Apply query filter
        var filteredTags = _queryFilter.Apply(allTags, query);

        Dictionary<string, List<Tag>> tags = new();
        // Tags of any TagType other than Instance or System pass the filter but appear in neither
        // list.
        tags["User"] = filteredTags
            .Where(t => t.Type == TagType.Instance)
            .Select(TagInfoExtensions.From)
            .ToList();

        tags["System"] = filteredTags
            .Where(t => t.Type == TagType.System)
            .Select(TagInfoExtensions.From)
            .ToList();

        return tags;
    }
}
