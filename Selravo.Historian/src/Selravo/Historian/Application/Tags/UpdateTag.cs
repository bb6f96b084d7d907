/*
 * Defines the command that replaces a tag's metadata, along with its handler. The handler finds
 * the dataset, converts the supplied Tag to TagInfo and passes it to the dataset's UpdateTag.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Application.Tags;

public record UpdateTagCommand(string Dataset, string Tagname, Tag TagInfo) : ICommand;

internal sealed class UpdateTagCommandHandler : ICommandHandler<UpdateTagCommand>
{
    private readonly IHistorian _historian;

    public UpdateTagCommandHandler(IHistorian historian)
    {
        _historian = historian;
    }

    public async Task<Result> Handle(UpdateTagCommand request, CancellationToken cancellationToken)
    {
        Selravo.Storage.Dataset? dataset = await _historian.GetDatasetAsync(request.Dataset);
        if (dataset is null)
        {
            return Result.Failure(DatasetErrors.DatasetNotFound(request.Dataset));
        }

        // Success is returned whenever the dataset exists, and the stored tag is sent with Type
        // Instance and without any last value.
        dataset.UpdateTag(request.Tagname, TagInfoExtensions.From(request.TagInfo));
        return Result.Success();
    }
}
