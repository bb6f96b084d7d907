/*
 * Sends heartbeats for registered subscriptions that have gone quiet. Each entry stores when a
 * value was last emitted or a heartbeat last fired. Tick checks that time against the entry's
 * interval. When an entry is due, Tick claims it with a compare-exchange and calls the push
 * callback with the current time minus the allowed latency. A background PeriodicTimer loop calls
 * Tick on every tick interval, unless the constructor is told not to start it. NotifyValueEmit
 * resets an entry's clock, and DisposeAsync stops the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Connect.Abstractions
{
    public sealed class ConnectorHeartbeatScheduler : IConnectorHeartbeatScheduler, IAsyncDisposable
    {
        /// <summary>
        /// Holds the state for one subscription. LastEmitOrFireTicks is a mutable field so that
        /// Interlocked can read and swap it while emitters and the tick loop touch it at the same
        /// time.
        /// </summary>
        private sealed class Entry(TimeSpan heartbeatInterval, TimeSpan allowedLatency, long lastEmitOrFireTicks)
        {
            public readonly TimeSpan HeartbeatInterval = heartbeatInterval;
            public readonly TimeSpan AllowedLatency = allowedLatency;
            public long LastEmitOrFireTicks = lastEmitOrFireTicks;
        }

        private readonly Action<Guid, long> _push;
        private readonly TimeProvider _time;
        private readonly TimeSpan _tickInterval;
        private readonly ConcurrentDictionary<Guid, Entry> _entries = new();
        private readonly CancellationTokenSource _cts = new();
        private readonly Task? _loop;
        private int _disposed;

        public ConnectorHeartbeatScheduler(
            Action<Guid, long> push,
            TimeProvider? timeProvider = null,
            TimeSpan? tickInterval = null)
            : this(push, timeProvider, tickInterval, startBackgroundLoop: true)
        {
        }

        /// <summary>
        /// When startBackgroundLoop is false no loop runs, and heartbeats fire only when the caller
        /// invokes Tick.
        /// </summary>
        public ConnectorHeartbeatScheduler(
            Action<Guid, long> push,
            TimeProvider? timeProvider,
            TimeSpan? tickInterval,
            bool startBackgroundLoop)
        {
            ArgumentNullException.ThrowIfNull(push);
            _push = push;
            _time = timeProvider ?? TimeProvider.System;
            _tickInterval = tickInterval ?? TimeSpan.FromMilliseconds(100);
            if (startBackgroundLoop)
            {
                _loop = Task.Run(() => RunLoopAsync(_cts.Token));
            }
        }

        public void Register(Guid subscriptionId, TimeSpan heartbeatInterval, TimeSpan allowedLatency)
        {
            if (heartbeatInterval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(heartbeatInterval), heartbeatInterval,
                    "Heartbeat interval must be positive.");
            }

            if (allowedLatency < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(allowedLatency), allowedLatency,
                    "AllowedLatency must be non-negative.");
            }

            long now = _time.GetUtcNow().UtcTicks;
            // Registering an id that already exists replaces its entry and restarts its clock from
            // now.
            _entries[subscriptionId] = new Entry(heartbeatInterval, allowedLatency, now);
        }

        public void NotifyValueEmit(Guid subscriptionId)
        {
            if (!_entries.TryGetValue(subscriptionId, out Entry? e))
            {
                return;
            }

            // Moving the stamp forward pushes the next heartbeat back to a full interval after
            // this emit.
            Interlocked.Exchange(ref e.LastEmitOrFireTicks, _time.GetUtcNow().UtcTicks);
        }

        public void Unregister(Guid subscriptionId)
        {
            _entries.TryRemove(subscriptionId, out _);
        }

        public void Tick()
        {
            if (_entries.IsEmpty)
            {
                return;
            }

            long now = _time.GetUtcNow().UtcTicks;
            foreach (var (id, e) in _entries)
            {
                long observed = Interlocked.Read(ref e.LastEmitOrFireTicks);
                // Example: interval 1 s, latency 200 ms, last stamp at T. A Tick at T+1.05 s finds
                // the entry due and pushes asOfT = T+0.85 s, then sets the stamp to T+1.05 s.
                // Heartbeats can arrive up to one tick interval late.
                if (now - observed < e.HeartbeatInterval.Ticks)
                {
                    continue;
                }

                // If an emit or another Tick changed the stamp after it was read, this entry is
                // skipped. That stops it from firing twice or firing just after fresh data
                // arrived.
                if (Interlocked.CompareExchange(ref e.LastEmitOrFireTicks, now, observed) != observed)
                {
                    continue;
                }

                long asOfT = now - e.AllowedLatency.Ticks;
                // An exception from the callback is swallowed, so the remaining entries still get
                // their heartbeats in this pass.
                try
                {
                    _push(id, asOfT);
                }
                catch
                {
                }
            }
        }

        private async Task RunLoopAsync(CancellationToken ct)
        {
            using var timer = new PeriodicTimer(_tickInterval, _time);
            try
            {
                while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    Tick();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Only the first call shuts down; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            _cts.Cancel();
            if (_loop is not null)
            {
                try
                {
                    await _loop.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
            // Disposed only after the loop has stopped using its token.
            _cts.Dispose();
        }
    }
}
