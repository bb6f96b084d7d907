/*
 * Deletes a dataset by name after checking that the name is not blank and that the historian has
 * the dataset. Each outcome maps to one Result: invalid name, not found, deletion failed, or
 * success.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Domain.Datasets;
using Selravo.Storage;


namespace Selravo.Historian.Application.Datasets;

/// <summary>
/// Deletes an existing dataset from the historian.
/// </summary>
internal sealed class DeleteDatasetCommandHandler(IHistorian historian) : ICommandHandler<DeleteDatasetCommand>
{
    private readonly IHistorian _historian = historian;

    public async Task<Result> Handle(DeleteDatasetCommand request, CancellationToken cancellationToken)
    {
        // Blank or whitespace-only names fail before the historian is queried.
        if (string.IsNullOrWhiteSpace(request.DatasetName))
        {
            return Result.Failure(DatasetErrors.DatasetInvalidName(request.DatasetName));
        }

        // Verify the dataset exists before attempting the delete.
        var dataset = await _historian.GetDatasetAsync(request.DatasetName);
        if (dataset == null)
        {
            return Result.Failure(DatasetErrors.DatasetNotFound(request.DatasetName));
        }

        // A false return and any exception both become the same DatasetDeletionFailed error, so
        // the caller cannot tell them apart and the exception is not rethrown.
        try
        {
            bool deleted = await _historian.DeleteDatasetAsync(request.DatasetName, cancellationToken);
            if (!deleted)
            {
                return Result.Failure(DatasetErrors.DatasetDeletionFailed);
            }
        }
        catch (Exception)
        {
            return Result.Failure(DatasetErrors.DatasetDeletionFailed);
        }

        return Result.Success();
    }
}
