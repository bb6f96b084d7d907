/*
 * Handles a command that adds or updates a list of tags in a named dataset and records how many
 * new tags this produced. The handler gets the dataset from the historian and turns each Tag into
 * storage tag info. It writes all of them in one call with update enabled and reports usage only
 * when a tracker was supplied.
 */
using MediatR;

using Selravo.Core.Application.Abstractions.Commands;

using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Infrastructure.Licensing;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Metrics;
using Selravo.Historian.Shared;
using Selravo.Storage;


namespace Selravo.Historian.Application.Tags;


public record AddTagsCommand(
    string Dataset,
    List<Tag> Tags
) : ICommand;


internal sealed class AddTagsCommandHandler(
    IHistorian historian,
    IUsageTracker? usage = null
)
    : ICommandHandler<AddTagsCommand>
{
    private readonly IHistorian _historian = historian;
    // Optional: without a tracker no usage is counted.
    private readonly IUsageTracker? _usage = usage;

    public async Task<Result> Handle(
        AddTagsCommand request,
        CancellationToken cancellationToken
    )
    {
        var dataset = await _historian.CreateDatasetAsync(request.Dataset);

        if (dataset is null)
        {
            return Result.Failure(
                DatasetErrors.DatasetNotFound(request.Dataset)
            );
        }

        // Usage counts the growth of dataset.Count, not the request size: 10 tags before and 13
        // after gives 3, however many tags were sent.
        var before = dataset.Count;

        await dataset.AddTagsAsync(
            [.. request.Tags.Select(TagInfoExtensions.From)],
            update: true
        );

        var added = dataset.Count - before;
        _usage?.Increment("Tags", added);
        _usage?.Increment(HistorianUsageMetrics.TagsIn(request.Dataset), added);

        return Result.Success();
    }
}
