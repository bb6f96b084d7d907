/*
 * Runs a periodic loop that asks the injected sweeper to evict expired subscriptions on each tick,
 * and logs how many went when any did; the loop ends quietly when the host signals shutdown.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.API.I3x.Subscriptions
{
    /// <summary>
    /// Shared background reaper for i3X stateful subscriptions: calls
    /// <see cref="II3xSubscriptionSweeper.EvictExpired"/> on every sweep interval; the hosted
    /// service owns only the periodic timer.
    /// </summary>
    public sealed class I3xSubscriptionReaper : BackgroundService
    {
        private readonly II3xSubscriptionSweeper _sweeper;
        private readonly ILogger<I3xSubscriptionReaper> _logger;

        public I3xSubscriptionReaper(II3xSubscriptionSweeper sweeper,
            ILogger<I3xSubscriptionReaper> logger)
        {
            _sweeper = sweeper;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The interval is read once here, so the sweep period stays fixed for the life of the
            // service.
            using var timer = new PeriodicTimer(_sweeper.SweepInterval);
            try
            {
                // Cancelling stoppingToken makes this wait throw OperationCanceledException, which
                // the catch below swallows so shutdown ends the loop without faulting the service.
                while (await timer.WaitForNextTickAsync(stoppingToken))
                {
                    var evicted = _sweeper.EvictExpired();
                    // Sweeps that evict nothing write no log entry.
                    if (evicted > 0)
                    {
                        _logger.LogInformation(
                            "i3X subscription reaper evicted {Count} idle subscription(s).", evicted);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }
    }
}
