using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Operates the counter lifecycle: startup recovery before the service accepts traffic, periodic
/// flush, and a final flush on shutdown so a graceful stop loses nothing past the last flush interval.
/// </summary>
public sealed class GageCounterService : BackgroundService
{
    private const string Component = "Gage";

    private readonly GageCounterPersistence _persistence;
    private readonly GageOptions _options;
    private readonly ILogger<GageCounterService> _logger;

    public GageCounterService(
        GageCounterPersistence persistence,
        GageOptions options,
        ILogger<GageCounterService> logger)
    {
        _persistence = persistence;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Recovery runs here, ahead of <see cref="BackgroundService.StartAsync"/> returning, so counter state
    /// is rebuilt before the host starts serving. A recovery failure is logged and the flush loop is
    /// not started, so empty counters are never flushed over the stored snapshots.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Runs before base.StartAsync, so ExecuteAsync and its flushes only begin after
            // recovery has finished or failed.
            await _persistence.RecoverAsync();
            _logger.LogInformation("{Component} counters recovered from snapshot and usage log.", Component);
        }
        catch (Exception ex)
        {
            // No flush loop: with no restore, counters start empty and a flush would overwrite
            // the stored snapshots with that empty state.
            _logger.LogError(ex, "{Component} counter recovery failed; counters are not flushed.", Component);
            return;
        }

        await base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Clamped to at least one second so a zero or negative setting cannot turn the loop into a
        // busy flush.
        var interval = TimeSpan.FromSeconds(Math.Max(1, _options.CounterFlushIntervalSeconds));

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Delay throws on cancellation; breaking here skips the regular flush and goes to
                // the final one.
                break; // graceful shutdown — fall through to the final flush below
            }

            try
            {
                await _persistence.FlushAsync(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                // A failed flush is only logged; the loop keeps running and tries again at the
                // next interval.
                _logger.LogError(ex, "{Component} counter flush failed.", Component);
            }
        }

        // On shutdown too: only events that landed since the last completed flush above are at risk.
        try
        {
            // Runs after cancellation, so the stopping token is deliberately not passed here.
            await _persistence.FlushAsync(DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Component} final counter flush on shutdown failed.", Component);
        }
    }
}
