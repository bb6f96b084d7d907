using MessagePack;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Storage.Gage;

/// <summary>
/// Keys are positional: reordering or reusing an index misreads existing files, so new fields take
/// the next free key.
/// </summary>
[MessagePackObject]
public struct MetricEnt
{
    [Key(0)] public double Limit { get; set; }
    [Key(1)] public TimeSpan? Window { get; set; }
    /// <summary>
    /// Stored as the integer value of the enforcement policy; renumbering that enum changes the
    /// meaning of saved policies.
    /// </summary>
    [Key(2)] public int Policy { get; set; }
}

[MessagePackObject]
public struct GagePolicyEnt
{
    [Key(0)] public Dictionary<string, MetricEnt>? Metrics { get; set; }
    [Key(1)] public string[]? AllowedModels { get; set; }
    [Key(2)] public DateTime CreatedAt { get; set; }
    [Key(3)] public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Domain &lt;-&gt; entity mapping for <see cref="GagePolicy"/>. Pulled out so
/// the storage class stays focused on file I/O.
/// </summary>
internal static class GagePolicyEntMapper
{
    /// <summary>
    /// AllowedModels is copied into a new array, so later changes to the domain list do not reach
    /// the entity.
    /// </summary>
    public static GagePolicyEnt ToEntity(GagePolicy domain) => new()
    {
        Metrics = domain.Metrics.ToDictionary(kv => kv.Key, kv => new MetricEnt
        {
            Limit = kv.Value.Limit,
            Window = kv.Value.Window,
            Policy = (int)kv.Value.Policy,
        }),
        AllowedModels = domain.AllowedModels.ToArray(),
        CreatedAt = domain.CreatedAt,
        UpdatedAt = domain.UpdatedAt,
    };

    /// <summary>Wake-side conversion: dict of MetricEnt -> dict of Metric.</summary>
    /// <remarks>
    /// <paramref name="metrics"/> is nullable because a deserialized entity can
    /// leave the dictionary field null; an empty dictionary is returned then.
    /// </remarks>
    public static Dictionary<string, Metric> ToMetrics(Dictionary<string, MetricEnt>? metrics)
        => metrics?.ToDictionary(kv => kv.Key, kv => new Metric
        {
            Limit = kv.Value.Limit,
            Window = kv.Value.Window,
            Policy = (EnforcementPolicy)kv.Value.Policy,
        }) ?? [];
}
