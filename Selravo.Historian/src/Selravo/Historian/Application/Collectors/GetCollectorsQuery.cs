using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Application.Datasets;
using Selravo.Historian.Collectors;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Application.Collectors;

/// <summary>
/// Lists the collectors currently known to the historian, each enriched with the tag
/// count of its dataset.
/// </summary>
/// <remarks>
/// Backed by the host's <see cref="CollectorRegistry"/> plus a single
/// <see cref="GetDatasetsQuery"/> that supplies every dataset's tag count, joined onto each
/// plugin by <see cref="PluginStatus.Dataset"/>. The handler returns the registry's
/// snapshot in the order it yields, unsorted here.
/// </remarks>
public record GetCollectorsQuery() : IQuery<List<PluginSnapshot>>;

internal sealed class GetCollectorsQueryHandler : IQueryHandler<GetCollectorsQuery, List<PluginSnapshot>>
{
    private readonly CollectorRegistry _registry;
    private readonly ISender _sender;

    public GetCollectorsQueryHandler(CollectorRegistry registry, ISender sender)
    {
        _registry = registry;
        _sender = sender;
    }

    public async Task<Result<List<PluginSnapshot>>> Handle(GetCollectorsQuery request, CancellationToken cancellationToken)
    {
        // One datasets query per collectors request — not per plugin — then a dictionary
        // join onto Dataset name.
        Result<List<Dataset>> datasets = await _sender.Send(new GetDatasetsQuery(), cancellationToken);
        // A failed datasets query gives an empty map rather than failing the request. The
        // collectors are still listed, each with a null tag count. Keys compare
        // case-insensitively, so a plugin's "Plant1" matches a dataset named "PLANT1". Two dataset
        // names that differ only by case make ToDictionary throw on the duplicate key.
        Dictionary<string, int?> tagCounts = datasets.IsSuccess
            ? datasets.Value.ToDictionary(d => d.Name, d => d.Count, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);

        // This always succeeds when reached. A plugin whose dataset is missing from the map gets a
        // null tag count, and an empty registry yields an empty list.
        return _registry.Snapshot()
            .Select(p => new PluginSnapshot(
                p.CollectorId,
                p.CollectorName,
                p.PluginId,
                p.PluginType,
                p.Dataset,
                p.Kind,
                p.LastHeartbeatUtc,
                tagCounts.TryGetValue(p.Dataset, out var count) ? count : null))
            .ToList();
    }
}

/// <summary>
/// One collector plugin's state as served to the UI collectors panel: its identity, dataset,
/// advertised <see cref="CollectorStatusKind"/> and the last heartbeat that carried it.
/// </summary>
/// <param name="TagCount">
/// The dataset's current tag count, enriched at handle time from
/// <see cref="GetDatasetsQuery"/> via <see cref="PluginStatus.Dataset"/>.
/// <see langword="null"/> when the dataset is unknown or the datasets query failed.
/// </param>
public sealed record PluginSnapshot(
    string CollectorId,
    string CollectorName,
    string PluginId,
    string PluginType,
    string Dataset,
    CollectorStatusKind Kind,
    DateTime LastHeartbeatUtc,
    int? TagCount);
