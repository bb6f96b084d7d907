using Timebase.Core.Application.Abstractions.Commands;
using Timebase.Core.Domain.Abstractions;
using Timebase.Historian.Shared;

namespace Timebase.Historian.Application.Datasets;

/// <summary>
/// A null Name is treated as empty and rejected as invalid.
/// </summary>
public record AddDatasetCommand(DatasetPatch DatasetInfo) : ICommand;
