using Microsoft.Extensions.Logging;

using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Licensing;

namespace Selravo.Historian.Application.Licensing;

/// <summary>
/// Default <see cref="IHistorianLicenseGate"/>. Refuses data egress once this install's licence
/// has lapsed; ingest and storage are left untouched.
/// </summary>
internal sealed class HistorianLicenseGate : IHistorianLicenseGate
{
    private readonly ILicenseCache? _cache;
    private readonly LicenseDefaults? _defaults;
    private readonly TimeProvider _time;
    private readonly ILogger<HistorianLicenseGate> _logger;
    private int _warnedOnce;

    public HistorianLicenseGate(
        ILogger<HistorianLicenseGate> logger,
        TimeProvider? time = null,
        ILicenseCache? cache = null,
        LicenseDefaults? defaults = null)
    {
        _logger = logger;
        _time = time ?? TimeProvider.System;
        _cache = cache;
        _defaults = defaults;
    }

    /// <summary>
    /// This is worked out afresh on each read against the current UTC time, so a lapse takes effect
    /// without a restart.
    /// </summary>
    public bool IsLapsed =>
        LicenseLapse.IsLapsed(_cache, _defaults, _time.GetUtcNow().UtcDateTime);

    public Result CheckEgress()
    {
        if (!IsLapsed)
        {
            // Clearing the flag once the licence is valid again means a later lapse logs its own
            // warning.
            System.Threading.Interlocked.Exchange(ref _warnedOnce, 0);
            return Result.Success();
        }

        // Warn once per lapse rather than on every request: a lapsed deployment being polled
        // would otherwise bury the log, and the operator needs one clear line, not thousands.
        if (System.Threading.Interlocked.Exchange(ref _warnedOnce, 1) == 0)
        {
            // Interlocked.Exchange lets only one of several concurrent requests see 0, so only
            // that one writes the warning.
            _logger.LogWarning(
                "Historian is refusing data egress: this install's licence has lapsed. " +
                "Ingest is unaffected and data continues to be stored - renew with Portal and " +
                "the systems that read Historian will backfill.");
        }

        // Every call fails while the licence is lapsed, whether or not it logged.
        return Result.Failure(HistorianLicenseErrors.Lapsed());
    }
}
