using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Core.Metrics;
using Selravo.Storage;

namespace Selravo.Historian.Infrastructure.Licensing;

/// <summary>
/// Samples the historian's cumulative per-dataset tag-write counts on a fixed cadence, differences them over the interval, and reports the rate to
/// <see cref="IUsageTracker"/> - so a metered license's <c>maxWritesPerSecond</c> envelope is measured against what the historian actually took, not what was billed.
/// A background service rather than a periodic publish because it owns its own cadence and needs no shared timer of its own.
/// </summary>
internal sealed class HistorianThroughputMeter(IHistorian historian, ILogger<HistorianThroughputMeter> logger, IUsageTracker? usage = null) : BackgroundService
{
    /// <summary>
    /// One sample a minute: enough resolution for a per-second rate, and a low enough constant load never to be the thing being measured.
    /// </summary>
    private static readonly TimeSpan SampleInterval = TimeSpan.FromMinutes(1);

    private readonly IHistorian _historian = historian;
    private readonly ILogger<HistorianThroughputMeter> _logger = logger;
    private readonly IUsageTracker? _usage = usage;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Optional by design, like the tracker: with no licensing surface there is nothing to meter, so the loop never starts rather than
        // timing an escalation nothing observes.
        if (_usage is null)
        {
            // Ending here leaves the host running; only this metering loop is skipped.
            return;
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A sample that throws is logged and tried again one interval later. Only
                // cancellation ends the loop.
                await SampleAsync();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the exception or its stack trace.
                _logger.LogWarning("Historian throughput sample failed: {Error}", ex.Message);
            }
            try
            {
                await Task.Delay(SampleInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Reports the current per-second rates for one sample cycle as WHOLE-VALUE reconciliations, once per interval - never as
    /// per-increment feeds, which would overstate a high-rate counter by a couple of roll costs per write.
    /// </summary>
    /// <remarks>
    /// The historian keeps a cumulative total per dataset (<see cref="Dataset.TotalWrites"/>), so this differences successive counts rather than having the
    /// write path feed the tracker once per tag write - which at, say, 1000 writes/s would cost roughly two rolls per write against a 1000 roll/s cap, i.e.
    /// measure itself out of compliance (the same trap the row-based meter avoids by rolling per day). Both the planetary total and each dataset's rate are
    /// reconciled, matching the bare and the suffixed instrument the [Selravo.Core.Metrics.Instrumentation.LimitAttribute.WindowedTotalInstrument] names.
    /// </remarks>
    internal async Task SampleAsync()
    {
        // SampleAsync is internal and can be called without ExecuteAsync, so it repeats the guard.
        if (_usage is null)
        {
            return;
        }
        long reads = 0;
        long writes = 0;
        long lateWrites = 0;
        long droppedClockSkew = 0;
        long droppedPastPurgePoint = 0;
        long droppedPastLateDataAge = 0;
        // A dataset missing from this list gets no per-dataset reconciliation in this cycle.
        foreach (Dataset dataset in await _historian.GetDatasetsAsync())
        {
            // Each counter is read once. The per-dataset reconciliation and the summed total then
            // use the same value, even if the dataset keeps counting meanwhile.
            long datasetReads = dataset.TotalReads;
            long datasetWrites = dataset.TotalWrites;
            reads += datasetReads;
            writes += datasetWrites;
            lateWrites += dataset.TotalLateWrites;
            droppedClockSkew += dataset.TotalDroppedClockSkew;
            droppedPastPurgePoint += dataset.TotalDroppedPastPurgePoint;
            droppedPastLateDataAge += dataset.TotalDroppedPastLateDataAge;
            _usage.Reconcile(HistorianUsageMetrics.ReadsIn(dataset.Name), datasetReads);
            _usage.Reconcile(HistorianUsageMetrics.WritesIn(dataset.Name), datasetWrites);
        }
        // Totals are reconciled after the loop, over exactly the datasets seen above. For example,
        // A with 10 writes and B with 5 give WritesIn A 10, WritesIn B 5 and Writes 15. The values
        // passed are the running totals as read; no difference is taken here.
        _usage.Reconcile(HistorianUsageMetrics.Reads, reads);
        _usage.Reconcile(HistorianUsageMetrics.Writes, writes);
        // Quantifies the late-data class already recorded per write; this method was always the right place to derive it from the datasets.
        _usage.Reconcile(HistorianUsageMetrics.LateWrites, lateWrites);
        // Dropped writes are reconciled only as totals across all datasets, one name per reason,
        // e.g. "DroppedWrites:ClockSkew".
        _usage.Reconcile(HistorianUsageMetrics.DroppedWritesBecause(HistorianUsageMetrics.DropReasonClockSkew), droppedClockSkew);
        _usage.Reconcile(HistorianUsageMetrics.DroppedWritesBecause(HistorianUsageMetrics.DropReasonPastPurgePoint), droppedPastPurgePoint);
        _usage.Reconcile(HistorianUsageMetrics.DroppedWritesBecause(HistorianUsageMetrics.DropReasonPastLateDataAge), droppedPastLateDataAge);
    }
}
