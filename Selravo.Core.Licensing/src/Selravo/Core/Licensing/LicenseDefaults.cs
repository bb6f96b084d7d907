namespace Selravo.Core.Licensing;

using Selravo.Portal.Shared.Metrics;

/// <summary>
/// A component's default entitlement: the metrics and grace period the server
/// resolves for it when no verified license entitlement applies (no license
/// granted the component, or it has expired).
///
/// <para>
/// Mirrors a license's <c>Entitlements</c> entry for the same component - an
/// entitlement takes precedence when one applies, and components differ
/// significantly, so there is no one universal default. Ships in
/// <c>Selravo.Core</c>, the same heredity reason as every other contract here:
/// Pulse reaches ungranted lookups through the <c>IEntitlementResolver</c> port.
/// </para>
/// </summary>
public sealed record LicenseDefaults(
    IReadOnlyDictionary<string, MetricDto> Metrics,
    DateTime WindowAnchorUtc,
    DateTime? GraceEndsAtUtc)
{
    public static readonly DateTime Epoch = DateTime.UnixEpoch;

    /// <summary>
    /// Components with no metrics and no grace share this one instance; its null grace end means
    /// IsInGrace is always true.
    /// </summary>
    public static readonly LicenseDefaults None = new(
    new Dictionary<string, MetricDto>(StringComparer.Ordinal),
        Epoch,
        default);

    public bool HasMetrics => Metrics.Count > 0;

    /// <summary>Whether there is a default tier at all: metrics to enforce, or a grace that ends.</summary>
    public bool Exists => HasMetrics || GraceEndsAtUtc is not null;

    /// <summary>
    /// A null grace end counts as in grace indefinitely; otherwise the end instant itself is
    /// already outside grace.
    /// </summary>
    public bool IsInGrace(DateTime nowUtc) => GraceEndsAtUtc is not { } ends || nowUtc < ends;
}

/// <summary>
/// The shipped defaults for every component that has no license entitlement of
/// its own: the verifier's metric floor and the server's
/// <c>LicenseDefaultsResolver</c> both read it, so neither carries a parallel
/// table.
/// </summary>
public static class LicenseDefaultsCatalog
{
    /// <summary>
    /// Minus one marks a metric as unbounded; the Count(-1, ...) entries below use the same marker
    /// as a literal.
    /// </summary>
    private const double Unlimited = -1;
    private const double MB = 1e+06;
    /// <summary>
    /// Bridge egress defaults to 3.2e7 per hour, which is 32 times the MB unit of 1e6.
    /// </summary>
    private const double ThirtyTwoMB = 3.2e+07;
    private static readonly TimeSpan StandardGrace = TimeSpan.FromDays(14);
    private static readonly TimeSpan Hourly = TimeSpan.FromHours(1);
    private static readonly TimeSpan Daily = TimeSpan.FromHours(24);

    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricDto>> Limits
        = new Dictionary<string, IReadOnlyDictionary<string, MetricDto>>(StringComparer.Ordinal)
        {
            ["Historian"] = new Dictionary<string, MetricDto>(StringComparer.Ordinal)
            {
                ["Datasets"] = Count(-1, EnforcementPolicy.Soft),
                ["Tags"] = Count(-1, EnforcementPolicy.Soft),
                ["Collectors"] = Count(-1, EnforcementPolicy.Soft),
                ["Reads per second"] = Count(-1, EnforcementPolicy.Soft),
                ["Writes per second"] = Count(-1, EnforcementPolicy.Soft)
            },
            ["Atlas"] = new Dictionary<string, MetricDto>(StringComparer.Ordinal)
            {
                ["Types"] = Count(100, EnforcementPolicy.Soft),
                ["Instances"] = Count(1000, EnforcementPolicy.Soft),
                ["Domains"] = Count(-1, EnforcementPolicy.Soft),
                ["Libraries"] = Count(-1, EnforcementPolicy.Soft),
                ["Reads per second"] = Count(-1, EnforcementPolicy.Soft)
            },
            ["Bridge"] = new Dictionary<string, MetricDto>(StringComparer.Ordinal)
            {
                ["Egress"] = Rate(ThirtyTwoMB, Hourly, EnforcementPolicy.Soft),
                ["Targets"] = Count(-1, EnforcementPolicy.Soft)
            },
            ["Pulse"] = new Dictionary<string, MetricDto>(StringComparer.Ordinal)
            {
                ["Clients"] = Count(-1, EnforcementPolicy.Soft),
                ["Users"] = Count(-1, EnforcementPolicy.Soft),
                ["Gage Usage"] = Rate(Unlimited, Daily, EnforcementPolicy.Soft),
                ["Gage Enabled"] = Count(1, EnforcementPolicy.Soft),
                ["IdPs"] = Count(0)
            }
        };

    /// <summary>
    /// Kept apart from Limits so a component can ship a grace period without metrics, or metrics
    /// without grace.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TimeSpan?> Grace
        = new Dictionary<string, TimeSpan?>(StringComparer.Ordinal)
        {
            ["Historian"] = StandardGrace,
            ["Atlas"] = StandardGrace,
            ["Bridge"] = StandardGrace,
            ["Pulse"] = StandardGrace
        };

    /// <summary>Every component with a shipped default (metrics, grace, or both).</summary>
    public static IEnumerable<string> Components => Limits.Keys.Union(Grace.Keys, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal);

    /// <summary>
    /// An unknown component gets a fresh empty map each call rather than a shared one.
    /// </summary>
    public static IReadOnlyDictionary<string, MetricDto> MetricsFor(string component)
        => Limits.TryGetValue(component, out var m) ? m : new Dictionary<string, MetricDto>(StringComparer.Ordinal);

    public static TimeSpan? GracePeriodFor(string component) => Grace.TryGetValue(component, out var d) ? d : null;

    /// <summary>The defaults for a component, anchored at server startup.</summary>
    public static LicenseDefaults Resolve(string component, DateTime anchorUtc)
    {
        var metrics = MetricsFor(component);
        var grace = GracePeriodFor(component);

        // A component with metrics but no grace still gets defaults, with a null grace end and so
        // no grace expiry.
        return metrics.Count is 0 && grace is null
            ? LicenseDefaults.None
            : new LicenseDefaults(metrics, LicenseDefaults.Epoch, grace is { } g ? anchorUtc + g : null);
    }

    /// <summary>
    /// Count metrics have no window; policy defaults to Block, so Pulse IdPs (limit 0) are the only
    /// blocking default shown.
    /// </summary>
    private static MetricDto Count(double limit, EnforcementPolicy policy = EnforcementPolicy.Block) => new()
    {
        Limit = limit,
        Window = null,
        Policy = (int)policy
    };

    private static MetricDto Rate(double limit, TimeSpan window, EnforcementPolicy policy = EnforcementPolicy.Block) => new()
    {
        Limit = limit,
        Window = window,
        Policy = (int)policy
    };
}
