using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Licenses;

/// <summary>
/// A license held by this Pulse for an instance: its type, status, validity dates, grace period,
/// the issued JWT with its issue time, and the named metrics it grants.
/// </summary>
public sealed class License : AggregateRoot<string>
{
    /// <summary>
    /// The license belongs to the instance with this id, which is separate from the license's own
    /// Id.
    /// </summary>
    public required string InstanceId { get; init; }

    public string? OptionsId { get; init; }

    public int LicenseType { get; init; }

    public int Status { get; init; }

    public DateTime? EffectiveDate { get; init; }

    public DateTime? ExpiryDate { get; init; }

    public int GracePeriod { get; init; }

    public DateTime CreatedAt { get; init; }

    public DateTime UpdatedAt { get; init; }

    /// <summary>
    /// The JWT is kept alongside the fields above; IssuedAtUnix holds its issue time in Unix
    /// seconds.
    /// </summary>
    public required string Jwt { get; init; }

    public long IssuedAtUnix { get; init; }

    /// <summary>
    /// Metric names are the keys, and the default comparer makes them case-sensitive.
    /// </summary>
    public Dictionary<string, Metric> Metrics { get; init; } = new();
}

/// <summary>
/// One named metric inside a <see cref="License.Metrics"/> dictionary. The dictionary's key is the
/// metric's name; the value carries its limit, window and policy.
/// </summary>
public sealed class Metric
{
    public double Limit { get; init; }

    /// <summary>
    /// A null window means the metric has no time window.
    /// </summary>
    public TimeSpan? Window { get; init; }

    public int Policy { get; init; }
}
