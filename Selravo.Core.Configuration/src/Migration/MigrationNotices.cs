/*
 * Routes migration notices to the innermost active capture for the current async flow. When no
 * capture is active, they go to a process-wide queue that Drain empties. Capture makes a new
 * capture current and remembers the previous one, and disposing it restores that previous one.
 * Captures should therefore be disposed in reverse order of creation.
 */
using System.Collections.Concurrent;

namespace Selravo.Core.Configuration.Migration;

public sealed record MigrationNotice(string File, string Path, string Message);

public static class MigrationNotices
{
    public sealed class NoticeCapture : IDisposable
    {
        private readonly NoticeCapture _previous;
        private readonly List<MigrationNotice> _notices = [];

        internal NoticeCapture(NoticeCapture previous)
        {
            _previous = previous;
        }

        public IReadOnlyList<MigrationNotice> Notices
        {
            get
            {
                // The lock is needed because tasks sharing the async flow can add notices
                // concurrently; the getter returns a copy, not the live list.
                lock (_notices)
                {
                    return _notices.ToArray();
                }
            }
        }

        internal void Add(MigrationNotice notice)
        {
            lock (_notices)
            {
                _notices.Add(notice);
            }
        }

        public void Dispose()
        {
            // Restores the capture that was active when this one was created, whatever is current
            // now.
            Current.Value = _previous;
        }
    }

    private static readonly ConcurrentQueue<MigrationNotice> Pending = new();

    /// <summary>
    /// AsyncLocal carries the capture into awaited and spawned work, but a value set inside a child
    /// flow does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<NoticeCapture> Current = new();

    public static void Report(MigrationNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        var capture = Current.Value;
        if (capture is not null)
        {
            capture.Add(notice);
            return;
        }

        Pending.Enqueue(notice);
    }

    public static IReadOnlyList<MigrationNotice> Drain()
    {
        var drained = new List<MigrationNotice>();
        // Returns notices in arrival order; notices reported while draining may land in this batch
        // or the next.
        while (Pending.TryDequeue(out var notice))
        {
            drained.Add(notice);
        }

        return drained;
    }

    public static NoticeCapture Capture()
    {
        var capture = new NoticeCapture(Current.Value);
        Current.Value = capture;
        return capture;
    }
}
