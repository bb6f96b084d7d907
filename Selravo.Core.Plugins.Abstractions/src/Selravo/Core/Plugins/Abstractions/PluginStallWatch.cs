using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// Reports unhealthy once if not disposed before the threshold passes; disposing it ends the watch
/// silently.
/// </summary>
public sealed class PluginStallWatch : IAsyncDisposable
{
    private readonly CancellationTokenSource _done;
    private readonly Task _watch;

    private int _disposed;

    private PluginStallWatch(CancellationTokenSource done, Task watch)
    {
        _done = done;
        _watch = watch;
    }

    public static PluginStallWatch Start(
        IPluginHealthReporter health,
        TimeSpan threshold,
        Func<string> describeStall,
        CancellationToken linkedTo = default)
    {
        // A linked source lets the caller's cancellation end the watch as well as DisposeAsync.
        var done = linkedTo.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(linkedTo)
            : new CancellationTokenSource();

        // describeStall is evaluated when the stall is reported, not when the watch starts: the operator
        // wants the gap as it stands at that moment.
        return new PluginStallWatch(done, WatchAsync(health, threshold, describeStall, done.Token));
    }

    private static async Task WatchAsync(
        IPluginHealthReporter health,
        TimeSpan threshold,
        Func<string> describeStall,
        CancellationToken done)
    {
        try
        {
            await Task.Delay(threshold, done).ConfigureAwait(false);

            // Reports at most once; the watch then ends and never reports healthy again.
            health.ReportUnhealthy(describeStall());
        }
        catch (OperationCanceledException)
        {
            // The run moved on inside the budget, or the instance is going away. Either way there is
            // nothing to report.
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The first call alone cancels and disposes; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _done.Cancel();

        try
        {
            // The token source is disposed only after the watch task finishes, so the task never
            // touches a disposed token.
            await _watch.ConfigureAwait(false);
        }
        catch
        {
        }

        _done.Dispose();
    }
}
