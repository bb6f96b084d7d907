/*
 * Command carrying the patch of settings used to create a new dataset.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Application.Datasets;

public record AddDatasetCommand(DatasetPatch DatasetInfo) : ICommand;
