using Selravo.Core.Licensing;
using Selravo.Pulse.Shared.Gage;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Pulse.Application.Gage;

/// <summary>
/// Resolves the <see cref="GagePulseLicenseDto"/> state for a single-tenant Pulse host
/// from its bound license cache and locked license defaults.
/// </summary>
/// <param name="cache">The host license cache.</param>
/// <param name="defaults">
/// The locked license defaults, including the <see cref="LicenseDefaults.GraceEndsAtUtc"/>
/// the grace window is judged against.
/// </param>
/// <param name="timeProvider">Clock used to judge grace; defaults to <see cref="TimeProvider.System"/>.</param>
public sealed class PulseGageLicenseSource(
    ILicenseCache cache,
    LicenseDefaults defaults,
    TimeProvider? timeProvider = null)
{
    private readonly ILicenseCache _cache = cache;
    private readonly LicenseDefaults _defaults = defaults;
    /// <summary>
    /// Injecting a clock lets grace be judged at a fixed instant; without one the system clock is
    /// used.
    /// </summary>
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    /// <summary>The current Gage pulse license state against the system clock.</summary>
    public GagePulseLicenseDto Current() => Resolve(_cache, _defaults, _time.GetUtcNow().UtcDateTime);

    /// <summary>
    /// Resolve the grace-aware state from already-bound values.
    /// The cached license is authoritative when present; otherwise the
    /// locked defaults are judged against <see cref="LicenseDefaults.GraceEndsAtUtc"/>.
    /// </summary>
    public static GagePulseLicenseDto Resolve(ILicenseCache cache, LicenseDefaults defaults, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(cache);

        // A bound license wins outright: the state is Licensed with no grace end, whatever the
        // defaults say.
        if (cache.Effective is { } license)
        {
            // A bound license is authoritative.
            return new GagePulseLicenseDto(GagePulseLicenseState.Licensed, null, EntitlesGage(license.Metrics));
        }

        // Null defaults fall back to None, so a host with neither license nor defaults resolves to
        // Lapsed.
        var locked = defaults ?? LicenseDefaults.None;
        // Grace requires existing defaults, so non-existent defaults are Lapsed even if the clock
        // check would pass.
        var inGrace = locked.Exists && locked.IsInGrace(nowUtc);

        return new GagePulseLicenseDto(
            inGrace ? GagePulseLicenseState.InGrace : GagePulseLicenseState.Lapsed,
            locked.GraceEndsAtUtc,
            EntitlesGage(locked.Metrics));
    }

    // A missing "Gage Enabled" metric is treated as entitled;
    // otherwise gage runs when the limit is negative or >= 1.
    private static bool EntitlesGage(IReadOnlyDictionary<string, MetricDto>? metrics)
    {
        // Absent metrics or an absent key both count as entitled, so older licenses without the
        // metric keep Gage on.
        if (metrics is null || !metrics.TryGetValue("Gage Enabled", out var m))
        {
            return true;
        }

        // A null limit counts as 0 and disables Gage. For example, -1 means unlimited and enables
        // it, 0 disables it, and 1 or 5 enable it.
        var limit = m.Limit ?? 0;
        return limit < 0 || limit >= 1;
    }
}
