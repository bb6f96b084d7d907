/*
 * Defines the command that removes the named tags from a dataset, along with its handler. The
 * handler measures the dataset's Count before and after removal and feeds the difference to the
 * optional usage tracker. It updates both a global "Tags" counter and a per-dataset counter.
 */
using MediatR;

using Microsoft.Extensions.Logging;

using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Metrics;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Infrastructure.Licensing;
using Selravo.Historian.Shared;


namespace Selravo.Historian.Application.Tags;

public record RemoveTagsCommand(string Dataset, List<string> Tagnames) : ICommand;

internal sealed class RemoveTagsCommandHandler : ICommandHandler<RemoveTagsCommand>
{
    private readonly IHistorian _historian;
    /// <summary>
    /// Null when no tracker is supplied, and then both Increment calls are skipped.
    /// </summary>
    private readonly IUsageTracker? _usage;

    public RemoveTagsCommandHandler(IHistorian historian, IUsageTracker? usage = null)
    {
        _historian = historian;
        _usage = usage;
    }

    public async Task<Result> Handle(RemoveTagsCommand request, CancellationToken cancellationToken)
    {
        Selravo.Storage.Dataset? dataset = await _historian.GetDatasetAsync(request.Dataset);
        if (dataset is null)
        {
            return Result.Failure(DatasetErrors.DatasetNotFound(request.Dataset));
        }

        var before = dataset.Count;
        await dataset.RemoveTagsAsync(request.Tagnames);
        // Dataset Count is read after removal minus before, so a drop from 10 to 7 gives -3, and
        // both counters move down by 3.
        var removed = dataset.Count - before;

        // Active tag count moves down.
        _usage?.Increment("Tags", removed);
        _usage?.Increment(HistorianUsageMetrics.TagsIn(request.Dataset), removed);
        return Result.Success();
    }
}
