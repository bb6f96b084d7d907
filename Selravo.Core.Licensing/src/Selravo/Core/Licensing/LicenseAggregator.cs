using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Core.Licensing;

public static class LicenseAggregator
{
    public static bool IsWithinGrace(LicenseDto license, DateTime now)
    {
        if (license.ExpiryDate is not { } exp)
            return true;
        // A null or non-positive grace counts as zero. The end is exclusive: expiry 10:00 with
        // grace 2 is valid until just before 10:00 two days later.
        var graceDays = license.GracePeriod is > 0 ? license.GracePeriod.Value : 0;
        return now < exp.AddDays(graceDays);
    }

    /// Collects every metric key across all licenses; merges per-metric into a union.
    public static LicenseDto? Merge(IEnumerable<LicenseDto> licenses, IReadOnlyDictionary<string, long>? issuedAtByLicenseId = null)
    {
        // Read the clock once so every licence is judged against the same instant.
        var now = DateTime.UtcNow;

        var active = licenses.Where(l => IsWithinGrace(l, now)).ToList();
        if (active.Count == 0)
            return null;

        // Per metric: fold constraints across all licenses that declare it
        var merged = new Dictionary<string, MetricDto>();
        foreach (var by in active.Where(l => l.Metrics is not null)
                                  .SelectMany(l => l.Metrics!.Select(kv => (kv.Key, kv.Value, Id: l.Id)))
                                  .GroupBy(x => x.Key))
        {
            var constraints = by.ToList();

            // Limit: unlimited if any license says -1, otherwise sum
            var limit = constraints.Any(c => c.Value.Limit == -1) ? -1.0 : constraints.Sum(c => c.Value.Limit ?? 0);

            // Policy: lowest value wins; an unset policy counts as 2
            var policy = constraints.Min(c => c.Value.Policy ?? 2);

            // Window: shortest declared window wins; if all are null, window is null
            var windows = constraints.Select(c => c.Value.Window).Distinct().ToList();
            TimeSpan? window;
            // One distinct value means all licences agree, including the case where every window
            // is null.
            if (windows.Count == 1)
                window = windows[0];
            else
            {
                // If no window is declared, DefaultIfEmpty yields TimeSpan.Zero, and the next line
                // turns that into null.
                window = constraints.Where(c => c.Value.Window.HasValue).Select(c => c.Value.Window!.Value).DefaultIfEmpty().Min();
                if (window == TimeSpan.Zero) window = null;
            }

            merged[by.Key] = new MetricDto { Limit = limit, Policy = policy, Window = window };
        }

        // Flat fields: take from the latest-expiring licence but honour merged expiry
        var primary = active.OrderByDescending(l => l.ExpiryDate ?? DateTime.MaxValue).First();
        // The earliest expiry bounds the merged licence. MaxValue stands for "no expiry" and
        // becomes null below.
        var mergedExpiry = active.Where(l => l.ExpiryDate.HasValue).Select(l => l.ExpiryDate!.Value).DefaultIfEmpty(DateTime.MaxValue).Min();

        return new LicenseDto
        {
            Id = null,
            InstanceId = primary.InstanceId,
            OptionsId = primary.OptionsId,
            LicenseType = primary.LicenseType,
            Status = 1,
            EffectiveDate = active.Where(l => l.EffectiveDate.HasValue).Select(l => l.EffectiveDate!.Value).DefaultIfEmpty(DateTime.MinValue).Min(),
            ExpiryDate = mergedExpiry == DateTime.MaxValue ? null : mergedExpiry,
            Metrics = merged,
            GracePeriod = primary.GracePeriod,
            Logs = null,
            CreatedAt = active.Where(l => l.CreatedAt.HasValue).Select(l => l.CreatedAt!.Value).DefaultIfEmpty(DateTime.MaxValue).Min(),
            UpdatedAt = active.Where(l => l.UpdatedAt.HasValue).Select(l => l.UpdatedAt!.Value).DefaultIfEmpty(DateTime.MinValue).Max(),
        };
    }

    /// <summary>
    /// Effective issuedAt for a metric is min(issuedAt) of all non-expired licences that declare it.
    /// </summary>
    public static long? EffectiveIssuedAt(string metricKey, IEnumerable<LicenseDto> licenses, IReadOnlyDictionary<string, long> issuedAtByLicenseId)
    {
        var now = DateTime.UtcNow;
        long? min = null;
        foreach (var l in licenses)
        {
            // An expiry equal to now excludes the licence, and grace is not applied here.
            if (l.ExpiryDate.HasValue && l.ExpiryDate.Value <= now) continue;
            if (l.Metrics is null || !l.Metrics.ContainsKey(metricKey)) continue;
            // A licence without an Id or without a recorded issue time is skipped. If none
            // qualifies, the result is null.
            if (l.Id is null || !issuedAtByLicenseId.TryGetValue(l.Id, out var ia)) continue;
            if (min is null || ia < min.Value)
                min = ia;
        }
        return min;
    }
}
