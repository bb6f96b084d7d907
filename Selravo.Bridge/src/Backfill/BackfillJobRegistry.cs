using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Backfill;

/// <summary>
/// Tick values are DateTime ticks; a null CompletedUtcTicks means the job has not reached a
/// terminal state.
/// </summary>
public sealed record BackfillJobState(
    string JobId, string InstanceId,
    string SubscriptionKey, string? SubscriptionName,
    BackfillStatus Status,
    long RowsEnqueued, long FromTicks, long ToTicks,
    long StartedUtcTicks,
    long? CompletedUtcTicks = null,
    string? Error = null)
{
    /// <summary>
    /// While running, duration is measured against now, e.g. started 25,000,000 ticks ago gives
    /// 2500 ms.
    /// </summary>
    public long DurationMs =>
        ((CompletedUtcTicks ?? DateTime.UtcNow.Ticks) - StartedUtcTicks) / TimeSpan.TicksPerMillisecond;
}

/// <summary>
/// Registry of in-flight and completed bounded backfill jobs, keyed by job id.
/// Jobs are retained for the lifetime of the coordinator process (v1: the
/// registry is memory-only and resets on restart).
/// </summary>
public sealed class BackfillJobRegistry
{
    private readonly ILogger<BackfillJobRegistry>? _log;
    private readonly ConcurrentDictionary<string, BackfillJobState> _jobs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _cts = new(StringComparer.Ordinal);

    public BackfillJobRegistry(ILogger<BackfillJobRegistry>? log = null) => _log = log;

    /// <summary>
    /// Register and start a fire-and-forget backfill job. Returns jobId immediately;
    /// the job runs on an unracked task. On cancel or fault, the registry moves to
    /// terminal state without stopping the coordinator.
    /// </summary>
    public string Start(string instanceId, EgressSubscription sub,
        string? subscriptionName, long fromTicks, long toTicks,
        Func<string, CancellationToken, Task> run)
    {
        ArgumentNullException.ThrowIfNull(sub);
        ArgumentNullException.ThrowIfNull(run);

        var jobId = Guid.NewGuid().ToString("n");
        var cts = new CancellationTokenSource();

        // The token source is registered before the task starts so Cancel can find a job the
        // moment its id is returned.
        _cts[jobId] = cts;
        _jobs[jobId] = new BackfillJobState(
            JobId: jobId,
            InstanceId: instanceId,
            SubscriptionKey: sub.Key,
            SubscriptionName: subscriptionName,
            Status: BackfillStatus.Running,
            RowsEnqueued: 0,
            FromTicks: fromTicks,
            ToTicks: toTicks,
            StartedUtcTicks: DateTime.UtcNow.Ticks);

        // The task is deliberately not awaited; every outcome is caught below so a failing job
        // never surfaces as an unobserved fault.
        _ = Task.Run(async () =>
        {
            try
            {
                await run(jobId, cts.Token).ConfigureAwait(false);
                Finish(jobId, BackfillStatus.Completed);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                Finish(jobId, BackfillStatus.Cancelled);
            }
            catch (Exception ex)
            {
                _log?.LogError(ex,
                    "Backfill job '{JobId}' for instance '{Id}' faulted.",
                    jobId, instanceId);
                Finish(jobId, BackfillStatus.Faulted, ex.Message);
            }
            finally
            {
                // Removing the source makes later Cancel calls return false, and disposal happens
                // only for the one remover.
                if (_cts.TryRemove(jobId, out var c)) c.Dispose();
            }
        });

        return jobId;
    }

    /// <summary>
    /// Request cancellation of a job. Returns false if the job is not found (already
    /// completed or unknown). The job's CancellationToken fires, and the task
    /// transitions to Cancelled on observing cancellation.
    /// </summary>
    public bool Cancel(string jobId)
    {
        if (!_cts.TryGetValue(jobId, out var cts)) return false;
        cts.Cancel();
        return true;
    }

    /// <summary>Snapshot of all jobs ever started (running, completed, cancelled, faulted).</summary>
    public IReadOnlyCollection<BackfillJobState> GetStatuses() => _jobs.Values.ToArray();

    internal void Advance(string jobId, long rowsDelta)
    {
        // A zero-row batch skips the compare-and-swap loop entirely.
        if (rowsDelta == 0) return;
        Update(jobId, cur => cur with { RowsEnqueued = cur.RowsEnqueued + rowsDelta });
    }

    private void Finish(string jobId, BackfillStatus status, string? error = null)
    {
        Update(jobId, cur => cur with
        {
            Status = status,
            Error = error,
            CompletedUtcTicks = DateTime.UtcNow.Ticks,
        });
    }

    /// <summary>
    /// Optimistic retry: the transform is reapplied to the latest state until no concurrent Advance
    /// or Finish has replaced it; an unknown id is a no-op.
    /// </summary>
    private void Update(string jobId, Func<BackfillJobState, BackfillJobState> transform)
    {
        while (_jobs.TryGetValue(jobId, out var cur))
            if (_jobs.TryUpdate(jobId, transform(cur), cur)) return;
    }
}
