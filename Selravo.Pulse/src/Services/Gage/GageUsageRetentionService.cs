/*
 * Runs as a hosted background loop that purges expired usage-ledger files right after the host
 * starts, then again after each one-day wait, until the host stops it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Pulse.Storage.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Daily purger for the monthly Gage usage ledger. Once a day it removes
/// usage files older than <see cref="GageOptions.UsageRetentionDays"/>
/// and logs how many were purged. The ledger directory is read on every
/// pass.
/// </summary>
public sealed class GageUsageRetentionService : BackgroundService
{
    private const string Component = "Gage";

    private IPulse pulse;
    private GageOptions options;
    private ILogger<GageUsageRetentionService> logger;

    public GageUsageRetentionService(
        IPulse pulse,
        GageOptions options,
        ILogger<GageUsageRetentionService> logger)
    {
        this.pulse = pulse;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failing purge is only logged, so the loop keeps going and tries again on the next
            // pass.
            try
            {
                // The current UTC time is the reference point for the retention cutoff.
                var purged = GageUsageRetention.PurgeOlderThan(
                    pulse.GageUsageLog.DirectoryPath,
                    options.UsageRetentionDays,
                    DateTime.UtcNow);
                if (purged > 0)
                {
                    logger.LogInformation(
                        "{Component} purged {Count} expired usage file(s).",
                        Component,
                        purged);
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed here because letting it escape would end the loop.
                logger.LogError(ex, "{Component} usage retention purge failed.", Component);
            }

            try
            {
                // Stopping the host cancels this wait, so shutdown does not have to sit out the
                // rest of the day.
                await Task.Delay(TimeSpan.FromDays(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // The cancellation exception from the delay ends the loop without being logged as
                // a failure.
                break;
            }
        }
    }
}
