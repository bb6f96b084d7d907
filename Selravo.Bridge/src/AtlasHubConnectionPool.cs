using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge;

public sealed class AtlasHubConnectionPool : IAtlasHubConnectionPool, IAsyncDisposable
{
    private readonly IAtlasClientFactory _factory;
    private readonly string? _serverBaseUrl;
    private readonly TimeSpan _reconnectDelay;
    private readonly ILogger<AtlasHubConnectionPool> _log;
    private readonly BridgeAtlasLink? _link;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<string, WorldEntry> _entries = new(StringComparer.Ordinal);
    private bool _disposed;

    public AtlasHubConnectionPool(IAtlasClientFactory factory, IOptions<BridgeOptions> options, ILogger<AtlasHubConnectionPool> log, BridgeAtlasLink? link = null, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _factory = factory;
        _serverBaseUrl = options.Value.AtlasServerBaseUrl;
        _reconnectDelay = options.Value.ReconnectDelay;
        _log = log;
        _link = link;
        // The handler is attached for the pool's lifetime and removed in DisposeAsync, so the link
        // does not keep calling a disposed pool.
        if (link is not null) link.SettingsChanged += RestartAll;
    }

    private void RestartAll()
    {
        WorldEntry[] snapshot;
        lock (_gate)
        {
            // A snapshot is taken so each Restart runs outside _gate; a Borrow or Release during
            // the restart cannot change the set being walked.
            snapshot = _entries.Values.ToArray();
        }
        foreach (var entry in snapshot)
        {
            // A no-host entry has nothing to reconnect to; its gate keeps the HostNotSet fault.
            if (entry.Client is UnconfiguredAtlasClient)
            {
                continue;
            }

            entry.Restart();
        }
    }

    public IAtlasHubConnectionLease Borrow(string branch, string domain)
    {
        lock (_gate)
        {
            // Checked under the lock so no entry can be added after DisposeAsync has cleared the
            // map.
            ObjectDisposedException.ThrowIf(_disposed, this);
            var key = WorldKey(branch, domain);
            if (!_entries.TryGetValue(key, out var entry))
            {
                if (_serverBaseUrl is not null)
                {
                    var client = _factory.Create(_serverBaseUrl, branch, domain);
                    entry = new WorldEntry(key, branch, domain, client, _reconnectDelay, _log, _link) { Time = _time };
                    _entries[key] = entry;
                    // Start connecting at once, so readers waiting on the connection
                    // overlap the connect instead of starting it themselves.
                    entry.StartConnecting();
                }
                else
                {
                    // No Atlas host configured: don't retry forever against nothing.
                    // The entry gets a stub client and its gate fails at once with
                    // HostNotSet, so readers waiting on it get a diagnosable fault.
                    // The stub's throwing members are unreachable here — no loop or
                    // reader touches it.
                    entry = new WorldEntry(key, branch, domain,
                        new UnconfiguredAtlasClient(branch, domain), _reconnectDelay, _log, null) { Time = _time };
                    _entries[key] = entry;
                    entry.NeverConnects(new InvalidOperationException(BridgeOptions.AtlasHostNotSet));
                }
            }
            // The count rises under the same lock that created the entry, so a new entry is never
            // seen with a zero count.
            entry.RefCount++;
            return new Lease(this, entry);
        }
    }

    private async ValueTask ReleaseAsync(WorldEntry entry)
    {
        lock (_gate)
        {
            // The count drops and the entry leaves the map under one lock, so a Borrow racing this
            // release either finds the entry still counted or creates a fresh one; it never
            // revives an entry that is about to be disposed.
            // After the pool is disposed every entry has already been disposed by DisposeAsync.
            if (_disposed || --entry.RefCount > 0)
            {
                return;
            }

            _entries.Remove(entry.Key);
        }

        // Disposal runs outside the lock because it awaits the connect task and the client;
        // holding _gate here would stall every Borrow and Release in the pool.
        await entry.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribed before the disposed check, so repeating DisposeAsync only repeats a
        // harmless removal.
        if (_link is not null) _link.SettingsChanged -= RestartAll;
        WorldEntry[] toDispose;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            toDispose = _entries.Values.ToArray();
            _entries.Clear();
        }

        foreach (var entry in toDispose)
        {
            await entry.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Key example: branch "a", domain "b" gives "a|b". A branch or domain that itself contains "|"
    /// can map two different pairs onto one key.
    /// </summary>
    private static string WorldKey(string branch, string domain) => branch + "|" + domain;

    /// Sentinel client for a bridge with no atlasHost: every method throws HostNotSet.
    /// There is no connection to lose or reconnect, so none of those events are wired.
    private sealed class UnconfiguredAtlasClient : IAtlasClient
    {
        public UnconfiguredAtlasClient(string branch, string domain)
        {
            Branch = branch;
            Domain = domain;
        }

        public string Branch { get; }
        public string Domain { get; }
        public Microsoft.AspNetCore.SignalR.Client.HubConnectionState State => Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Disconnected;
        public event Func<Exception?, Task>? Reconnecting { add { } remove { } }
        public event Func<string?, Task>? Reconnected { add { } remove { } }
        public event Func<Exception?, Task>? Closed { add { } remove { } }

        private static InvalidOperationException NotSet() => new(BridgeOptions.AtlasHostNotSet);
        public Task ConnectAsync(CancellationToken ct = default) => Task.FromException(NotSet());
        public Task DisconnectAsync(CancellationToken ct = default) => Task.CompletedTask;
        public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> SubscribeToInstancePropertyAsync(string instanceUri, string propertyUri, bool includeWatermarks, CancellationToken ct = default) => throw NotSet();
        public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> SubscribeToInstanceAsync(string instanceUri, bool emitFullRow, bool includeWatermarks, CancellationToken ct = default) => throw NotSet();
        public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> SubscribeToInstancePropertyOfTypeAsync(string typeUri, string propertyUri, bool includeWatermarks, CancellationToken ct = default) => throw NotSet();
        public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> SubscribeToInstanceOfTypeAsync(string typeUri, bool emitFullRow, bool includeWatermarks, CancellationToken ct = default) => throw NotSet();
        public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.TypeDescriptionDto> SubscribeToTypeDescriptionAsync(string typeUri, CancellationToken ct = default) => throw NotSet();
        public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> GetRangeInstancePropertyAsync(string instanceUri, string propertyUri, long fromTicks, long toTicks, CancellationToken ct = default) => throw NotSet();
        public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> GetRangeInstanceAsync(string instanceUri, long fromTicks, long toTicks, CancellationToken ct = default) => throw NotSet();
        public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> GetRangeTypePropertyAsync(string typeUri, string propertyUri, long fromTicks, long toTicks, CancellationToken ct = default) => throw NotSet();
        public IAsyncEnumerable<Selravo.Atlas.Shared.Ingestion.ValueRowSetDto> GetRangeTypeAsync(string typeUri, long fromTicks, long toTicks, CancellationToken ct = default) => throw NotSet();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    // One shared value-hub connection per world. Owns the connect task and the
    // reconnect loop; a failed or dropped connection is retried on the backoff
    // ladder until it comes back, with every failure logged.
    private sealed class WorldEntry : IAsyncDisposable
    {
        private readonly string _branch;
        private readonly string _domain;
        private readonly TimeSpan _reconnectDelay;
        private readonly ILogger _log;
        private readonly BridgeAtlasLink? _link;
        private readonly ConnectionRetryLadder _ladder;
        private readonly CancellationTokenSource _cts = new();
        // The retry delay the connect loop is waiting on, if any. A soft restart
        // (settings change) cancels it so the loop re-attempts at once against the
        // new host. Tripped only by Restart; a real-failure retry always waits.
        private CancellationTokenSource? _waiting;
        // A soft restart disconnects the old client before connecting again.
        // closeExpected arms the Closed handler to swallow exactly one expected
        // close — that forced disconnect — so it doesn't start a second connect
        // loop, without suppressing a later natural close.
        private int _closeExpected;
        private readonly object _stateGate = new();
        // Recreated after a drop so a later WaitConnectedAsync waits for the new
        // connection; without this, the already-completed TCS from the previous
        // connection would resolve it immediately.
        private TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Task? _connectTask;

        /// The ladder's timing source. Defaults to TimeProvider.System.
        public TimeProvider Time { get; init; } = TimeProvider.System;
        private bool _disposing;

        public WorldEntry(string key, string branch, string domain, IAtlasClient client, TimeSpan reconnectDelay, ILogger log, BridgeAtlasLink? link)
        {
            _link = link;
            Key = key;
            _branch = branch;
            _domain = domain;
            _reconnectDelay = reconnectDelay;
            _ladder = new ConnectionRetryLadder(reconnectDelay);
            Client = client;
            _log = log;
            Client.Reconnecting += OnReconnectingAsync;
            Client.Reconnected += OnAutoReconnectedAsync;
            Client.Closed += OnClosedAsync;
        }

        public string Key { get; }
        public IAtlasClient Client { get; }
        public int RefCount { get; set; }

        /// Start the connect loop as soon as the entry exists, so work that only needs
        /// to wait for the connection overlaps the connect.
        /// Idempotent: the loop no-ops if it's already running.
        public void StartConnecting() => StartConnectLoop(isReconnect: false);

        public Task WaitConnectedAsync(CancellationToken ct)
        {
            Task current;
            // The task is read under the lock because CloseGate may swap _connected at any moment;
            // the wait itself runs outside the lock.
            lock (_stateGate) { current = _connected.Task; }
            return current.WaitAsync(ct);
        }

        private Task OnReconnectingAsync(Exception? ex)
        {
            _log.LogWarning(ex, "Value-hub connection reconnecting ({Branch}/{Domain}).", _branch, _domain);
            _link?.WorldReconnecting(Key, ex);
            // The gate closes before SignalR reports success, so readers wait through the
            // auto-reconnect window rather than using a connection in transit.
            CloseGate();
            return Task.CompletedTask;
        }

        // Auto-reconnect succeeded: reopen the gate and notify the Reconnected subscribers.
        private async Task OnAutoReconnectedAsync(string? connectionId)
        {
            _log.LogInformation("Value-hub reconnected ({Branch}/{Domain}).", _branch, _domain);
            _link?.WorldConnected(Key);
            // Subscribers are notified only after the gate opens, so a handler that waits for the
            // connection does not block on itself.
            OpenGate();
            await RaiseReconnectedAsync().ConfigureAwait(false);
        }

        private Task OnClosedAsync(Exception? ex)
        {
            // Our own disposal or cancellation closes aren't faults worth escalating.
            if (_disposing || _cts.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            // Exactly one close is the forced DisconnectAsync run from RestartAsync.
            if (Interlocked.Exchange(ref _closeExpected, 0) == 1)
            {
                return Task.CompletedTask;
            }

            _log.LogWarning(ex, "Value-hub connection closed ({Branch}/{Domain}); reconnecting on the retry ladder until it comes back.", _branch, _domain);
            _link?.WorldFailed(Key, ex);
            // Close the gate behind a fresh TCS so a waiter keeps waiting across
            // the reconnect window (see CloseGate).
            CloseGate();
            // If a loop is already running, this call is a no-op and the running loop carries on,
            // passing no closedBy to the ladder.
            StartConnectLoop(isReconnect: true, closedBy: ex);
            return Task.CompletedTask;
        }

        /// Called by the pool when a settings change refreshes the connection: drop
        /// the current client connection and connect again with the new settings,
        /// in process. The soft restart's first connect attempt skips the retry delay;
        /// see RestartAsync.
        public void Restart()
        {
            lock (_stateGate)
            {
                if (_disposing || _cts.IsCancellationRequested)
                {
                    return;
                }

                // A loop still in flight while the host changes must stop waiting on its
                // retry delay and re-attempt against the new host, not burn out a ladder
                // aimed at the old one.
                if (_connectTask is { IsCompleted: false })
                {
                    _waiting?.Cancel();
                    return;
                }

                // A stopped loop is relaunched, or WaitConnectedAsync would block forever.
                _connectTask = Task.Run(() => RestartAsync());
            }
        }

        private async Task RestartAsync()
        {
            var ct = _cts.Token;
            _log.LogInformation("Atlas connection settings changed; reconnecting the value hub ({Branch}/{Domain}) with the new credentials.", _branch, _domain);
            _link?.WorldRestarting(Key);
            // Close the gate before anything else so a caller awaiting the gate
            // doesn't return early on the *previous* completed TCS.
            CloseGate();

            // Stop the current client so a connect still pending against the old
            // host doesn't block our first ConnectAsync against the new host.
            if (Client.State != Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Disconnected)
            {
                // Tell the Closed handler this disconnect is expected, so it
                // doesn't also queue a reconnect-after-drop against the new
                // host. Cleared by OnClosedAsync on the first close it sees.
                Interlocked.Exchange(ref _closeExpected, 1);
                try
                {
                    await Client.DisconnectAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation here means the entry is being disposed; cancelling the gate
                    // makes waiters see the shutdown instead of hanging.
                    CancelGate();
                    return;
                }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "Stopping the value hub for a settings change threw ({Branch}/{Domain}).", _branch, _domain);
                }
            }

            _ladder.Reset();
            // isReconnect is true so subscribers are told via Reconnected once the new connection
            // lands, letting them resubscribe.
            await ConnectLoopAsync(isReconnect: true, closedBy: null, immediate: true).ConfigureAwait(false);
        }

        // Whether a failure is a platform refusal (a live host answering "not there").
        private static bool Definitive(Exception? failure)
            => failure is not null && BridgeAtlasLink.Classify(failure).Refused;

        // Close the gate: swap in a fresh TCS if the current one already completed,
        // so a caller awaiting the gate right now blocks until the next completion
        // (future OpenGate or CancelGate) — it never returns early on a stale
        // completion from a previous successful / cancelled connect window.
        private void CloseGate()
        {
            lock (_stateGate)
            {
                // An incomplete TCS is kept, not replaced, so callers already awaiting it are
                // still woken by the next OpenGate or CancelGate.
                if (_connected.Task.IsCompleted)
                {
                    _connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
        }

        private void OpenGate() { lock (_stateGate) { _connected.TrySetResult(); } }

        private void StartConnectLoop(bool isReconnect, Exception? closedBy = null)
        {
            lock (_stateGate)
            {
                // At most one loop owns connect attempts for this world; a signal
                // arriving while one runs is handled by that loop, not a second.
                // Restart cancels a loop still running rather than skipping here.
                if (_connectTask is { IsCompleted: false })
                {
                    return;
                }

                _connectTask = Task.Run(() => ConnectLoopAsync(isReconnect, closedBy));
            }
        }

        // Connect, retrying on the backoff ladder until the connection lands. Never
        // gives up: the connector is on during operation, so it must stay ready the moment
        // Atlas comes back. Every failed attempt is logged.
        // The first connect of a world and the soft Restart path (immediate=true) skip
        // the retry delay before their first attempt only. Subsequent attempts in the
        // same loop wait for the delay the ladder gives.
        private async Task ConnectLoopAsync(bool isReconnect, Exception? closedBy, bool immediate = false)
        {
            var ct = _cts.Token;
            // A first connect (isReconnect false) is always immediate, so only drop and restart
            // paths consult the ladder before their first attempt.
            immediate |= !isReconnect;
            // The ladder steps differently for a platform refusal (see Definitive)
            // than for any other failure.
            var delay = immediate ? TimeSpan.Zero : _ladder.Next(Definitive(closedBy));

            while (!ct.IsCancellationRequested)
            {
                if (!immediate)
                {
                    using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    lock (_stateGate) { _waiting = delayCts; }
                    try
                    {
                        await Task.Delay(delay, Time, delayCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // A settings change cancelled the wait — retry now, against the new
                        // host, with a fresh ladder rather than the one aimed at the old host.
                        _ladder.Reset();
                    }
                    catch (OperationCanceledException)
                    {
                        CancelGate();
                        return;
                    }
                    finally
                    {
                        lock (_stateGate) { _waiting = null; }
                    }
                }
                // Cleared after the first pass so every later attempt in this loop waits its
                // ladder delay, even after a restart skipped one wait.
                immediate = false;

                try
                {
                    await Client.ConnectAsync(ct).ConfigureAwait(false);
                    // The ladder is reset only on success, so a run of failures keeps climbing; a
                    // single success starts the next outage from the first step.
                    _ladder.Reset();
                    _link?.WorldConnected(Key);
                    OpenGate();
                    if (isReconnect)
                    {
                        await RaiseReconnectedAsync().ConfigureAwait(false);
                    }

                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    CancelGate();
                    return;
                }
                catch (Exception ex)
                {
                    // The next delay is computed before logging so the log reports the wait that
                    // actually follows.
                    delay = _ladder.Next(Definitive(ex));
                    _log.LogWarning(ex, "Value-hub {Phase}connect failed ({Branch}/{Domain}); retrying in {Delay}.", isReconnect ? "re" : "initial ", _branch, _domain, delay);
                    // Report each failed attempt to the link.
                    _link?.WorldFailed(Key, ex);
                }
            }
        }

        // Cancel the gate so anything awaiting it observes the shutdown.
        private void CancelGate()
        {
            lock (_stateGate) { _connected.TrySetCanceled(); }
        }

        /// Fail-fast for a bridge with no Atlas host: fault the gate, so WaitConnectedAsync
        /// raises the diagnosable HostNotSet fault at once — no reads wait for a
        /// connection that can't land. The no-host stub client never connects, so this
        /// can't be overtaken by a success.
        public void NeverConnects(Exception why)
        {
            // TrySet leaves an already-completed gate untouched; this runs straight after
            // construction, when the gate is still pending.
            lock (_stateGate) { _connected.TrySetException(why); }
        }

        private async Task RaiseReconnectedAsync()
        {
            var handler = Reconnected;
            if (handler is null)
            {
                return;
            }

            // A throwing subscriber is logged and swallowed so it cannot fail the connect loop or
            // stop the gate from staying open.
            try
            {
                await handler().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Reconnected handler threw ({Branch}/{Domain}).", _branch, _domain);
            }
        }

        public event Func<Task>? Reconnected;

        public async ValueTask DisposeAsync()
        {
            // Set before cancelling so OnClosedAsync ignores the close that the disconnect below
            // raises.
            _disposing = true;
            _cts.Cancel();
            // Waiters are released as cancelled right away instead of after the connect task and
            // disconnect finish.
            CancelGate();
            _link?.WorldReleased(Key);
            // Handlers are detached before the disconnect so its Closed event cannot start a new
            // connect loop on a disposed entry.
            Client.Reconnecting -= OnReconnectingAsync;
            Client.Reconnected -= OnAutoReconnectedAsync;
            Client.Closed -= OnClosedAsync;

            // Let an in-flight connect run its cancellation through before we drop
            // the client; otherwise its continuation races disposal.
            try
            {
                if (_connectTask is not null)
                {
                    await _connectTask.ConfigureAwait(false);
                }
            }
            catch
            {
                // Cancellation is the expected outcome here.
            }

            try
            {
                await Client.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Disconnect threw releasing world {Branch}/{Domain}.", _branch, _domain);
            }

            try
            {
                await Client.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Dispose threw releasing world {Branch}/{Domain}.", _branch, _domain);
            }

            // Disposed last, after the connect task has finished, so no running loop still reads
            // the token.
            _cts.Dispose();
        }
    }

    private sealed class Lease : IAtlasHubConnectionLease, IAsyncDisposable
    {
        private readonly AtlasHubConnectionPool _pool;
        private readonly WorldEntry _entry;
        private int _released;

        public Lease(AtlasHubConnectionPool pool, WorldEntry entry)
        {
            _pool = pool;
            _entry = entry;
        }

        public IAtlasClient Client => _entry.Client;

        public event Func<Task> Reconnected
        {
            add => _entry.Reconnected += value;
            remove => _entry.Reconnected -= value;
        }

        public Task WaitConnectedAsync(CancellationToken ct) => _entry.WaitConnectedAsync(ct);

        public ValueTask DisposeAsync()
            => Interlocked.Exchange(ref _released, 1) == 0 ? _pool.ReleaseAsync(_entry) : ValueTask.CompletedTask;
    }
}
