using MessagePack;

namespace Selravo.Core.Licensing;

/// <summary>
/// One metric row as it is rendered under an enforcement tier: the limit, and - when captured -
/// the current usage against that limit.
/// </summary>
/// <param name="Key">Metric name.</param>
/// <param name="Limit">Inclusive upper bound. -1 means unlimited.</param>
/// <param name="Usage">Current usage against the quota, when the rendering layer has captured it.</param>
[MessagePackObject]
public sealed record LicenseEntitlementDto(
    [property: Key(0)] string Key,
    [property: Key(1)] double Limit,
    [property: Key(2)] double? Usage);
