using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Presentation.Mapping.Gage;

/// <summary>Maps the Gage <see cref="GagePolicy"/> domain entity ⇄ its shared contract DTOs.</summary>
public static class GagePolicyDtoMapper
{
    /// <summary>Maps a domain policy to its shared contract.</summary>
    public static GagePolicyDto ToDto(GagePolicy domain) => new(
        Id: domain.Id,
        Metrics: domain.Metrics.ToDictionary(
            kv => kv.Key,
            kv => new MetricLimitDto(kv.Value.Limit, kv.Value.Window, kv.Value.Policy)),
        AllowedModels: domain.AllowedModels,
        CreatedAt: domain.CreatedAt,
        UpdatedAt: domain.UpdatedAt);

    /// <summary>
    /// Maps the shared request payload's nested <c>Metrics</c> dictionary to the domain metric map.
    /// </summary>
    public static Dictionary<string, Metric> ToMetrics(GagePolicyRequest request) =>
        (request.Metrics ?? new Dictionary<string, MetricLimitDto>()).ToDictionary(
            kv => kv.Key,
            kv => new Metric { Limit = kv.Value.Limit, Window = kv.Value.Window, Policy = kv.Value.Policy });
}
