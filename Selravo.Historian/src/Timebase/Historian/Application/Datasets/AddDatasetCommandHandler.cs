/*
 * Checks the dataset name, rejects a name the historian already has, then creates the dataset and
 * applies whichever optional settings the patch supplies. Each check returns a failure Result
 * before the historian is changed, and the setters run only after creation has returned a dataset.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Domain.Datasets;
using Selravo.Storage;


namespace Selravo.Historian.Application.Datasets;

/// <summary>
/// Creates a dataset in the historian and applies its optional purge and late-data settings.
/// </summary>
internal sealed class AddDatasetCommandHandler(IHistorian historian) : ICommandHandler<AddDatasetCommand>
{
    private readonly IHistorian _historian = historian;

    public async Task<Result> Handle(AddDatasetCommand request, CancellationToken cancellationToken)
    {
        var datasetInfo = request.DatasetInfo;
        // A null name becomes empty so that validation rejects it as an invalid-name failure
        // instead of throwing.
        var name = datasetInfo.Name ?? string.Empty;

        // Validate name
        if (!IsValidDatasetName(name))
            return Result.Failure(DatasetErrors.DatasetInvalidName(name));

        var exists = await DuplicateDatasetExists(name);
        if (exists)
            return Result.Failure(DatasetErrors.DatasetAlreadyExists(name));

        // A null from CreateDatasetAsync is reported as a not-created failure.
        var ds = await _historian.CreateDatasetAsync(name);
        if (ds == null)
            return Result.Failure(DatasetErrors.DatasetNotCreated(name));

        // Each setting is sent only when the patch holds a value for it; the four setters run one
        // after another in this order.
        if (datasetInfo.PurgeAge.HasValue)
            await ds.SetPurgeAgeAsync(datasetInfo.PurgeAge.Value);

        if (datasetInfo.PurgeSize.HasValue)
            await ds.SetPurgeSizeAsync(datasetInfo.PurgeSize.Value);

        if (datasetInfo.LateDataTolerance.HasValue)
            await ds.SetLateDataToleranceAsync(datasetInfo.LateDataTolerance.Value);

        if (datasetInfo.LateDataAge.HasValue)
            await ds.SetLateDataAgeAsync(datasetInfo.LateDataAge.Value);

        return Result.Success();
    }

    /// <summary>
    /// For example "Line_A 2" passes, "Line.A" fails on the dot, and "   " fails as whitespace
    /// only; char.IsLetterOrDigit also accepts non-ASCII letters, so "Café" passes.
    /// </summary>
    private bool IsValidDatasetName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        // Check if name contains only letters, digits, whitespace, underscore, or dash
        return name.All(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '_' || c == '-');
    }

    /// <summary>
    /// A null from GetDatasetAsync means the name is free.
    /// </summary>
    private async Task<bool> DuplicateDatasetExists(string datasetName)
    {
        var d = await _historian.GetDatasetAsync(datasetName);
        return d != null;
    }
}
