using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Client;

namespace Selravo.Connect.Selravo.Historian;

/// <summary>
/// Keeps the Historian's live-data push channel open and redials it on this loop's own
/// retry ladder when it drops or is refused. Carries no DI and no references to the
/// connector or instance beyond its host.
/// </summary>
internal sealed class HistorianLiveConnection : IAsyncDisposable
{
    // While waiting out a backoff for a credential the instance could not get, the loop
    // polls its fingerprint this often, so a rotated secret turns into an immediate retry
    // instead of waiting out the whole holdoff.
    internal static readonly TimeSpan CredentialCheck = TimeSpan.FromSeconds(1);

    private readonly IHistorianLiveHost _host;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly string _label;
    private readonly CancellationTokenSource _stop;
    private Task? _loop;
    /// <summary>
    /// Written only through Interlocked.Exchange so that exactly one caller of Want sees 0 and
    /// starts the loop.
    /// </summary>
    private int _started;           // 0/1: the live-data hub is wanted at all
    /// <summary>
    /// Read and cleared with Interlocked.Exchange by both waits, so a single Kick wakes exactly one
    /// of them.
    /// </summary>
    private int _kicked;            // set by Kick(); cleared at each dial
    private volatile bool _connected;
    /// <summary>
    /// Points at the close signal of the attempt in progress, or null between attempts, so Lost
    /// never completes a signal that no one is waiting on.
    /// </summary>
    private TaskCompletionSource<Exception?>? _closed;

    // Kick() sets a fresh signal and completes the old one, so a waiter that reads the
    // signal's Task before checking _kicked never misses a Kick that arrives while it is
    // looking. RunContinuationsAsynchronously so the Kick caller never falls into the loop.
    private TaskCompletionSource _wake = NewSignal();

    public HistorianLiveConnection(IHistorianLiveHost host, TimeProvider time, ILogger log,
        string label, CancellationToken lifetime)
    {
        _host = host;
        _time = time;
        _log = log;
        _label = label;
        // Linked so that DisposeAsync can stop the loop without cancelling the caller's lifetime
        // token.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
    }

    /// <summary>Whether the hub is wanted at all.</summary>
    public bool IsActive => Volatile.Read(ref _started) == 1;

    /// <summary>True while the push channel is open.</summary>
    public bool IsConnected => _connected;

    /// <summary>
    /// Start the connection the first time something needs the live-data push, and do nothing
    /// on every call after that.
    /// </summary>
    public void Want()
    {
        // A second call finds 1 and returns, so there is never more than one loop.
        if (Interlocked.Exchange(ref _started, 1) == 0)
            _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    /// <summary>
    /// Ask the loop to attempt a connection now, at once, because something the instance
    /// has just been given changes what it should use.
    /// </summary>
    public void Kick()
    {
        // The flag is set before the signal is swapped, so a waiter that wakes on the old signal
        // always finds the flag already set.
        Interlocked.Exchange(ref _kicked, 1);
        // Only the replaced signal is completed; the new one stays pending for the next wait.
        Interlocked.Exchange(ref _wake, NewSignal()).TrySetResult();
    }

    /// <summary>The hub dropped: completes the current attempt's close signal.</summary>
    public void Lost(Exception? why) => Volatile.Read(ref _closed)?.TrySetResult(why);

    /// <summary>
    /// Each pass is one attempt: dial, report the result, then wait for either a drop or a backoff
    /// before dialling again.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        Exception? lost = null;
        var ladder = new ConnectionRetryLadder();
        // Allows one immediate token renewal per outage; it is cleared after a successful connect
        // or when the credential changes.
        var renewedFor401 = false;
        var renewFirst = false;   // set when the hub has shown it needs a different one

        while (!ct.IsCancellationRequested)
        {
            var client = _host.CurrentClient;
            // Applied after a definitive 401 that came after the one free renewal, so the next
            // dial does not reuse the refused token.
            if (renewFirst) { client = _host.RenewClient(client); renewFirst = false; }
            // Per attempt: a connection that drops, or never forms, must not complete the
            // signal the next attempt is waiting on.
            var closed = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Captures this attempt's own signal, so a late close event from an earlier client
            // cannot complete it.
            void OnClosed(Exception? why) => closed.TrySetResult(why);

            // Subscribed before the dial, so a close that happens during ConnectAsync is still
            // seen.
            client.HubClosed += OnClosed;
            Volatile.Write(ref _closed, closed);
            // Cleared at each dial, because this attempt already uses whatever the Kick was meant
            // to bring in.
            Interlocked.Exchange(ref _kicked, 0);

            try
            {
                await client.ConnectAsync(_host.OnData, ct).ConfigureAwait(false);
                // Set before OnConnectedAsync, so the host sees the channel as open while it does
                // its post-connect work.
                _connected = true;
                await _host.OnConnectedAsync(client, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // On shutdown, unsubscribe and leave without reporting any failure.
                client.HubClosed -= OnClosed;
                break;
            }
            catch (Exception ex)
            {
                client.HubClosed -= OnClosed;
                Disconnected();

                // One renewal with a fresh token, then back to the ladder.
                if (IsUnauthorized(ex) && !renewedFor401)
                {
                    renewedFor401 = true;
                    _log.LogInformation("{Label}: the Historian refused the token (401 Unauthorized); " +
                                        "fetching a new one and trying once more.", _label);
                    // The renewed client is not captured here; the next pass reads the host's
                    // CurrentClient again.
                    _host.RenewClient(client);
                    // Redials at once with no ladder step, which is why renewedFor401 limits it to
                    // a single use.
                    continue;
                }

                var result = HistorianInstance.ClassifyFailure(client, ex, _label);

                // A definitive refusal: the hub is up and said no, and nothing here will
                // change that until the operator changes the configuration or the
                // credential. It is not "back off and hope".
                if (result.Definitive)
                {
                    _host.Report(result);

                    // A token refused again after the one renewal: dial the next attempt
                    // with a renewed client.
                    renewFirst = IsUnauthorized(ex);

                    // A definitive refusal moves the ladder as a refusal, kept separate from an
                    // unreachable hub.
                    var holdoff = ladder.Next(definitive: true);
                    _log.LogWarning("{Label}: the live-data connection was refused and is retried " +
                                    "in {Delay}, or at once when its configuration or credential changes: {Reason}",
                        _label, holdoff, result.Reason);

                    // What the instance's credential is now; a change ends the wait early.
                    var fingerprint = _host.CredentialFingerprint();
                    var changed = await WaitAsync(holdoff,
                        () => !string.Equals(_host.CredentialFingerprint(), fingerprint, StringComparison.Ordinal),
                        ct).ConfigureAwait(false);

                    // The credential changed or the loop was kicked. Start again from the
                    // shortest holdoff, with nothing carried over from the outage.
                    if (changed) { ladder.Reset(); renewedFor401 = false; }
                    // If the holdoff runs out without a change, the ladder keeps its position and
                    // the next refusal backs off further.
                    continue;
                }

                // The hub could not be reached, or the failure carries no classification.
                // Back off and dial again.
                _host.Report(result);
                var delay = ladder.Next(definitive: false);
                _log.LogDebug("{Label}: live-data connection failed; retrying in {Delay}.", _label, delay);
                // True means the loop was kicked, so the next failure starts again from the
                // shortest delay.
                if (await WaitAsync(delay, null, ct).ConfigureAwait(false)) ladder.Reset();
                continue;
            }

            // A successful connect forgets all backoff and the renewal already used.
            ladder.Reset();
            renewedFor401 = false;
            _host.Report(PluginConnectionResult.Connected);
            _log.LogInformation("{Label}: connected to the Historian's live-data hub.", _label);

            // Returns false on a Kick or on shutdown, so a kicked redial does not report a loss.
            var dropped = await WaitForDropAsync(closed.Task, ct).ConfigureAwait(false);
            // Unsubscribed only after the wait ends, so this attempt's signal stays live for the
            // whole session.
            client.HubClosed -= OnClosed;
            Disconnected();
            if (ct.IsCancellationRequested)
                break;
            if (!dropped)
                continue;

            // The signal is only ever completed with TrySetResult, so a completed task holds the
            // cause, which may be null.
            lost = closed.Task.IsCompletedSuccessfully ? closed.Task.Result : null;
            _host.Report(PluginConnectionResult.Unreachable(lost is null
                ? _label + ": the Historian's live-data hub disconnected."
                : _label + ": the Historian's live-data hub disconnected: " +
                  PluginFailure.Clean(lost.Message).TrimEnd('.') + "."));
            _log.LogWarning("{Label}: the live-data hub disconnected; reconnecting.", _label);

            // If the drop was a token expiring mid-session, a fresh token repairs it, so
            // obtain one now rather than redial with the old one.
            _host.RenewClient(client);
        }

        // Runs on every way out of the loop, so IsConnected and the host never remain in the
        // connected state after shutdown.
        Disconnected();
    }

    private void Disconnected()
    {
        _connected = false;
        // Cleared so that a Lost call between attempts completes nothing.
        Volatile.Write(ref _closed, null);
        _host.OnDisconnected();
    }

    /// <summary>
    /// Wait out a backoff, but end early when the operator can change the outcome.
    /// </summary>
    /// <param name="wakeEarly">
    /// If non-null, polled once a second. Returns true when it goes true, so the caller can
    /// reset its ladder rather than dial again at the point it had reached.
    /// </param>
    /// <returns>
    /// True if the loop was kicked or <paramref name="wakeEarly"/> reported a change, so
    /// the caller may reset its ladder. False when the holdoff ran out.
    /// </returns>
    private async Task<bool> WaitAsync(TimeSpan delay, Func<bool>? wakeEarly, CancellationToken ct)
    {
        // The wait runs to the instant the holdoff ends.
        var deadline = _time.GetUtcNow() + delay;

        // Becomes true only when wakeEarly reports a change; a Kick or the deadline returns from
        // inside the loop.
        bool again;
        // Wake at least once per CredentialCheck while wakeEarly is set, and at once on a Kick.
        do
        {
            // The signal's Task is read before _kicked is checked, so a Kick that lands between
            // the two still completes the task being awaited.
            var wake = Volatile.Read(ref _wake).Task;
            if (Interlocked.Exchange(ref _kicked, 0) == 1) return true;
            var remaining = deadline - _time.GetUtcNow();
            if (remaining <= TimeSpan.Zero) return false;
            // Example: with 7.4s remaining and a wakeEarly set, the wait goes in 1s steps; with
            // 0.4s remaining, one 0.4s step.
            var step = wakeEarly is null || remaining < CredentialCheck ? remaining : CredentialCheck;
            using (var stepCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Delay runs on _time, so a test clock can drive the backoff.
                await Task.WhenAny(Task.Delay(step, _time, stepCts.Token), wake).ConfigureAwait(false);
                // Cancels the Delay that did not finish, so a wake caused by the signal leaves no
                // timer running.
                stepCts.Cancel();
            }
            // Shutdown ends the wait by throwing, and RunAsync's caller sees the cancellation.
            ct.ThrowIfCancellationRequested();
            again = wakeEarly?.Invoke() == true;
        } while (!again);

        return true;
    }

    /// <summary>
    /// Wait for the connection to drop, but wake the moment something is kicked, so a
    /// changed credential is tried at once. Returns whether the connection actually
    /// dropped: false means the loop should try again without reporting a loss.
    /// </summary>
    private async Task<bool> WaitForDropAsync(Task<Exception?> closed, CancellationToken ct)
    {
        // An infinite delay tied to ct, so that shutdown can take part in WhenAny without
        // throwing.
        var cancelled = Task.Delay(Timeout.Infinite, ct);
        Task wake;

        do
        {
            wake = Volatile.Read(ref _wake).Task;
            // A Kick that landed before this wait started still returns at once.
            if (Interlocked.Exchange(ref _kicked, 0) == 1) return false;

            var first = await Task.WhenAny(closed, wake, cancelled).ConfigureAwait(false);
            if (first == cancelled) return false;
            // Otherwise the wake signal fired; the loop goes round so _kicked decides, since a
            // signal can be completed with no pending flag.
            if (first == closed) return true;
        } while (true);
    }

    /// <summary>
    /// <see langword="true"/> when the cause is, or wraps, an HTTP 401.
    /// </summary>
    internal static bool IsUnauthorized(Exception ex) =>
        ExceptionChain.Walk(ex).Any(e => e is HttpRequestException h && h.StatusCode == System.Net.HttpStatusCode.Unauthorized);

    // RunContinuationsAsynchronously so a Kick never runs the loop on the thread that
    // called it.
    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Safe to call when Want was never called; the loop's cancellation exception is swallowed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_loop is not null)
            try { await _loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        // Disposed only after the loop has ended, so the loop never reads a disposed token source.
        _stop.Dispose();
    }
}
