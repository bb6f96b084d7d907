/*
 * Carries the name of the dataset to delete; blank or unknown names fail.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Historian.Application.Datasets;

public record DeleteDatasetCommand(string DatasetName) : ICommand;
