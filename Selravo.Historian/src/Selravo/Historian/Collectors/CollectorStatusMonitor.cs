/*
 * Runs a loop that calls TickAsync, then waits the scan interval, until the host stops. Each tick
 * asks the registry to sweep with the disconnect timeout and stopped grace period. Every returned
 * change is logged and published as a CollectorStatusChangedNotification. Separately, a plugin
 * that just turned Disconnected (not removed) triggers an UpdateDatasetStatusCommand for its
 * dataset once no running plugin feeds it. Failures of single publishes or sends are logged and
 * the sweep goes on. The Collectors usage gauge is reconciled with the registry snapshot at the
 * end of each tick.
 */
using MediatR;
using Selravo.Core.Metrics;
using Selravo.Historian.Application.Collectors;
using Selravo.Historian.Application.Datasets;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Collectors;

/// <summary>Periodically sweeps the CollectorRegistry, publishes a status event for every changed instance,
/// and updates the status of any Dataset whose feed just lost its last running plugin.</summary>
public sealed class CollectorStatusMonitor : BackgroundService
{
    private const string Component = "CollectorStatusMonitor";

    private readonly CollectorRegistry _registry;
    private readonly IMediator _mediator;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<CollectorStatusMonitor> _logger;
    private readonly IUsageTracker? _usage;
    /// <summary>
    /// The three timings are read once at construction and default to 10 s, 30 s and 1 s. They are
    /// doubles, so fractional seconds are allowed.
    /// </summary>
    private readonly TimeSpan _disconnectTimeout;
    private readonly TimeSpan _stoppedGrace;
    private readonly TimeSpan _scanInterval;

    public CollectorStatusMonitor(
        CollectorRegistry registry,
        IMediator mediator,
        TimeProvider timeProvider,
        IConfiguration configuration,
        ILogger<CollectorStatusMonitor> logger,
        IUsageTracker? usage = null)
    {
        _registry = registry;
        _mediator = mediator;
        _timeProvider = timeProvider;
        _logger = logger;
        _usage = usage;
        _disconnectTimeout = TimeSpan.FromSeconds(configuration.GetValue<double?>("CollectorStatus:DisconnectTimeoutSeconds") ?? 10);
        _stoppedGrace = TimeSpan.FromSeconds(configuration.GetValue<double?>("CollectorStatus:StoppedGraceSeconds") ?? 30);
        _scanInterval = TimeSpan.FromSeconds(configuration.GetValue<double?>("CollectorStatus:ScanIntervalSeconds") ?? 1);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A tick that throws is logged and retried after the next delay. Cancellation ends the
        // loop without further work.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await TickAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the exception message is logged, not the stack trace.
                _logger.LogError("{Component} sweep failed: {Exception}", Component, ex.Message);
            }

            try
            {
                // The delay starts after the tick finishes, so a slow sweep stretches the gap
                // between sweep starts beyond the scan interval.
                await Task.Delay(_scanInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>One sweep pass.</summary>
    public async Task TickAsync(CancellationToken cancellationToken)
    {
        // One timestamp serves both the sweep and the dataset status, so they agree.
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // Scoped to this tick. It ensures at most one dataset status command per dataset per tick,
        // even when several of its plugins disconnect together.
        var stoppedFeeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var change in _registry.Sweep(now, _disconnectTimeout, _stoppedGrace))
        {
            _logger.LogInformation(
                "{Component} {Collector}/{Plugin} -> {Kind}{Removed}",
                Component,
                change.Plugin.CollectorId,
                change.Plugin.PluginId,
                change.Plugin.Kind,
                change.Removed ? " (removed)" : string.Empty);

            try
            {
                await _mediator.Publish(new CollectorStatusChangedNotification(change.Plugin, change.Removed), cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed publish does not skip the dataset check that follows.
                _logger.LogError("{Component} publish for {Collector}/{Plugin} failed: {Exception}", Component, change.Plugin.CollectorId, change.Plugin.PluginId, ex.Message);
            }

            // Example: plugins A and B feed "ds1". If A disconnects while B is running,
            // AnyRunningPluginFeeds is true and nothing is sent. When B later disconnects too, the
            // command is sent.
            if (change.Removed || change.Plugin.Kind != CollectorStatusKind.Disconnected)
                continue;
            if (_registry.AnyRunningPluginFeeds(change.Plugin.Dataset))
                continue;
            if (!stoppedFeeds.Add(change.Plugin.Dataset))
                continue;

            try
            {
                // The dataset status carries the sweep time and quality 64.
                await _mediator.Send(
                    new UpdateDatasetStatusCommand(change.Plugin.Dataset, new TVQ { Timestamp = now, Quality = 64 }),
                    cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError("{Component} dataset status update for {Dataset} failed: {Exception}", Component, change.Plugin.Dataset, ex.Message);
            }
        }

        // Gauge tracks the roster, not just the events.
        _usage?.Reconcile("Collectors", _registry.Snapshot().Count);
    }
}
