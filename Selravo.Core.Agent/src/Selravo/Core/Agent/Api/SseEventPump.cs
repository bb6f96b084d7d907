using System.Runtime.CompilerServices;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Pumps an event stream, writing an SSE comment keep-alive whenever the source is
/// silent for <paramref name="heartbeatInterval"/> (OBRINIA-AGT-0051).
///
/// Without heartbeats a chat stream that goes quiet — a long tool call, a slow first
/// token — can be dropped by the client's own idle timeout, which surfaces only as
/// "LLM returned empty response". Comment lines (": keepalive") are ignored by
/// EventSource and by the bridge's SSE decoder, so they cost nothing client-side.
///
/// Cancellation invariant: the source enumerator is awaited to completion before it is
/// disposed. Abandoning a pending MoveNextAsync mid-flight and disposing the enumerator
/// would race and leak.
/// </summary>
internal static class SseEventPump
{
    public static async IAsyncEnumerable<string> WithHeartbeats(
        this IAsyncEnumerable<string> events,
        TimeSpan? heartbeatInterval,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The source is never handed the consumer's token, so cancellation cannot fault a pending
        // MoveNextAsync; the finally block waits it out instead.
        await using var source = events.GetAsyncEnumerator(CancellationToken.None);
        // A null interval means no timer, so both keep-alive loops are skipped and events pass
        // straight through.
        var timer = heartbeatInterval.HasValue ? new PeriodicTimer(heartbeatInterval.Value) : null;

        Task<bool>? nextTask = null;
        Task<bool>? tickTask = null;
        try
        {
            nextTask = source.MoveNextAsync().AsTask();

            // Heartbeats are only raced against a move that is still pending; an already-completed
            // move is consumed at once without a tick.
            while (timer is not null && !nextTask.IsCompleted && !ct.IsCancellationRequested)
            {
                // A tick that lost the race is kept and reused, so a slow source still gets
                // exactly one keep-alive per interval rather than a fresh timer wait on each pass.
                tickTask ??= timer.WaitForNextTickAsync(CancellationToken.None).AsTask();
                var first = await Task.WhenAny(nextTask, tickTask).ConfigureAwait(false);

                // The source moved first, so control falls through to await its result and yield
                // the item.
                if (!ReferenceEquals(first, tickTask))
                    break;

                tickTask = null;
                // False means the timer was disposed; either that or cancellation ends heartbeats,
                // leaving the pending move to be awaited below, or by the finally block on cancellation.
                if (!await first.ConfigureAwait(false) || ct.IsCancellationRequested)
                    break;

                yield return ": keepalive\n\n";
            }

            ct.ThrowIfCancellationRequested();
            while (await nextTask.ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();
                yield return source.Current;

                // Same race as before the first item, repeated after every yielded item so silence
                // between events is also covered.
                nextTask = source.MoveNextAsync().AsTask();
                while (timer is not null && !nextTask.IsCompleted && !ct.IsCancellationRequested)
                {
                    tickTask ??= timer.WaitForNextTickAsync(CancellationToken.None).AsTask();
                    var first = await Task.WhenAny(nextTask, tickTask).ConfigureAwait(false);

                    if (!ReferenceEquals(first, tickTask))
                        break;

                    tickTask = null;
                    if (!await first.ConfigureAwait(false) || ct.IsCancellationRequested)
                        break;

                    yield return ": keepalive\n\n";
                }
                ct.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            // Disposing the timer completes any outstanding tick wait with false, so no tick task
            // is left hanging.
            timer?.Dispose();

            // Finish any in-flight source move before disposing the enumerator.
            if (nextTask is not null && !nextTask.IsCompleted)
            {
                try
                {
                    // Runs before the await using disposes the source, keeping the invariant that
                    // the enumerator is never disposed mid-move.
                    await nextTask.ConfigureAwait(false);
                }
                catch
                {
                    // The consumer abandoned the stream; the source's outcome no
                    // longer matters.
                }
            }
        }
    }
}
