using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Selravo.Atlas.Infrastructure.Licensing;

/// <summary>
/// Licence-reporting triggers for <see cref="IAtlasLicenseConsumptionReporter"/>.
/// </summary>
public static class AtlasLicenseConsumptionReporterExtensions
{
    /// <summary>
    /// Reports the current consumption after an operation has freed allocation.
    ///
    /// Best-effort and fire-and-forget: the report is not awaited and cannot fail the caller; a failure
    /// is only logged, and the next daily pass corrects anything missed.
    /// </summary>
    public static void ReportFreedAllocation(this IAtlasLicenseConsumptionReporter? reporter, ILogger logger, string what)
    {
        // A null reporter makes this a no-op, so callers can pass an optional dependency without
        // checking it.
        if (reporter == null) return;
        // The discarded task runs on the thread pool with no cancellation, so the report can
        // finish after the caller has returned.
        _ = Task.Run(async () =>
        {
            try { await reporter.ReportNowAsync(CancellationToken.None); }
            catch (Exception ex) { logger.LogWarning(ex, "{What} succeeded but its licence consumption report did not: {Error}. The next daily pass will correct it.", what, ex.Message); }
        });
    }
}
