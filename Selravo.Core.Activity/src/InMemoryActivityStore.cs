/*
 * Keeps the latest activity events in a bounded in-memory queue and serves as both recorder and
 * reader. Recording builds the event, appends it, trims the oldest entries, and then publishes a
 * notification without awaiting it. Reading copies the queue and returns the newest events first.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace Selravo.Core.Activity;

public sealed class InMemoryActivityStore(IMediator mediator, ILogger<InMemoryActivityStore> logger) : IActivityRecorder, IActivityReader
{
    private const int Capacity = 200;
    private const int DefaultGet = 100;
    private readonly ConcurrentQueue<ActivityEvent> _ring = new();

    public Task<ActivityEvent> RecordAsync(EntityRef entity, ActivityReason reason, string outcome, string? detail = null, CancellationToken cancellationToken = default)
    {
        var id = Guid.CreateVersion7();
        var ev = new ActivityEvent(
            id.ToString(),
            DateTime.UtcNow,
            entity,
            reason.ToString(),
            outcome,
            detail);

        _ring.Enqueue(ev);

        // Drops events from the front, so the oldest go first, until no more than 200 remain.
        while (_ring.Count > Capacity && _ring.TryDequeue(out _))
        {
        }

        // The publish is not awaited, so a broadcast failure only reaches the log and never fails
        // the recording call.
        _ = mediator.Publish(new ActivityRecordedNotification(ev), cancellationToken).ContinueWith(
            t => logger.LogError(t.Exception, "Error broadcasting activity event {ActivityEventId} for entity {EntityId}", ev.Id, entity.Id),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);

        return Task.FromResult(ev);
    }

    public Task<IReadOnlyList<ActivityEvent>> GetAsync(int count, CancellationToken cancellationToken = default)
    {
        // For example, a count of 0 takes 100 and a count of 500 takes 200. The copied queue is
        // reversed so the newest event comes first.
        var take = count <= 0 ? DefaultGet : Math.Min(count, Capacity);
        var snapshot = _ring.ToArray();
        IReadOnlyList<ActivityEvent> result = Enumerable.Reverse(snapshot).Take(take).ToList();
        return Task.FromResult(result);
    }
}
