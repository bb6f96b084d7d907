using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Application.Collectors;

/// <summary>
/// Applies a collector's status advertisement for a dataset.
/// </summary>
public record UpdateCollectorStatusCommand(string Dataset, CollectorStatusRequest Request) : ICommand;
