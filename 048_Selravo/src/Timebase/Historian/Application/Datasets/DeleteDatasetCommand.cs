using Timebase.Core.Application.Abstractions.Commands;
using Timebase.Core.Domain.Abstractions;

namespace Timebase.Historian.Application.Datasets;

public record DeleteDatasetCommand(string DatasetName) : ICommand;
