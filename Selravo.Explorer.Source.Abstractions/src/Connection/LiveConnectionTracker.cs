using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using PluginConnectionResult = Selravo.Core.Plugins.Abstractions.PluginConnectionResult;

namespace Selravo.Explorer.Source.Abstractions.Connection;

/// <summary>
/// Observes a source plugin's live links and answers the host's connection probe.
/// </summary>
/// <remarks>
/// A drop that may recover is reported as <c>Connecting</c> rather than <c>Connected</c>, and a
/// closed link is reported as <c>Unreachable</c> for as long as <see cref="LiveConnectionOptions.ClosedTrustedFor"/>
/// allows. With no link left to answer, the probe falls back to the idle probe.
/// </remarks>
public sealed class LiveConnectionTracker
{
    private readonly IPluginConnectionReporter _reporter;
    private readonly Func<Exception, PluginConnectionResult> _classify;
    private readonly Func<CancellationToken, Task<PluginConnectionResult?>> _idleProbe;
    private readonly LiveConnectionOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger? _log;
    /// <summary>
    /// Guards the entries, their fields and the in-flight list; it is never held across an await.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Serialises reports so the host receives them one at a time instead of interleaved.
    /// </summary>
    private readonly SemaphoreSlim _reportGate = new(1, 1);
    private readonly List<Task> _inFlight = [];

    public LiveConnectionTracker(
        IPluginConnectionReporter reporter,
        Func<Exception, PluginConnectionResult> classify,
        Func<CancellationToken, Task<PluginConnectionResult?>> idleProbe,
        LiveConnectionOptions? options = null,
        TimeProvider? time = null,
        ILogger? log = null)
    {
        _reporter = reporter;
        _classify = classify;
        _idleProbe = idleProbe;
        _options = options ?? LiveConnectionOptions.Default;
        _time = time ?? TimeProvider.System;
        _log = log;
    }

    /// <summary>
    /// Observes <paramref name="link"/> and reports its state change to the host immediately.
    /// </summary>
    public void Attach(ILiveLink link)
    {
        lock (_gate)
        {
            // Matches by reference, so attaching the same link twice reuses one entry and never
            // doubles its handlers.
            var entry = _entries.Find(e => ReferenceEquals(e.Link, link));
            if (entry is null)
            {
                entry = new Entry(link);
                // The handlers are stored on the entry so Detach can unsubscribe exactly these
                // delegates.
                entry.OnReconnecting = error => HandleReconnecting(entry, error);
                entry.OnReconnected = () => HandleReconnected(entry);
                entry.OnClosed = error => HandleClosed(entry, error);
                link.Reconnecting += entry.OnReconnecting;
                link.Reconnected += entry.OnReconnected;
                link.Closed += entry.OnClosed;
                _entries.Add(entry);
            }

            // A link that closed for good can become usable again: it must leave the terminal state
            // rather than keep answering "down" after its subscription succeeds.
            entry.ClosedSince = null;
            entry.LastError = null;
            // Dirty forces a fresh verification in place of a cached answer from before the
            // attach.
            entry.Dirty = true;
        }

        FireAndForget(ReportAggregateAsync);
    }

    /// <summary>
    /// Stops observing a link torn down by a connect failure.
    /// </summary>
    public void Detach(ILiveLink link)
    {
        lock (_gate)
        {
            var entry = _entries.Find(e => ReferenceEquals(e.Link, link));
            if (entry is null)
                return;

            // Detach sends no report, so the host keeps the last state it saw until the next probe
            // or change.
            link.Reconnecting -= entry.OnReconnecting;
            link.Reconnected -= entry.OnReconnected;
            link.Closed -= entry.OnClosed;
            _entries.Remove(entry);
        }
    }

    public async Task<PluginConnectionResult> ProbeAsync(CancellationToken cancellationToken)
    {
        // A null evaluation means no link is left to answer for, so the idle probe decides
        // instead.
        return await EvaluateAsync(cancellationToken).ConfigureAwait(false)
            ?? await _idleProbe(cancellationToken).ConfigureAwait(false);
    }

    private void HandleReconnecting(Entry entry, Exception? ex)
    {
        lock (_gate)
            entry.LastError = ex is null ? null : PluginFailure.Describe(ex);

        FireAndForget(ReportAggregateAsync);
    }

    private void HandleClosed(Entry entry, Exception? ex)
    {
        lock (_gate)
        {
            // Keeps the first closure time, so repeated Closed events do not extend how long the
            // link counts as unreachable.
            entry.ClosedSince ??= _time.GetUtcNow();
            entry.LastError = ex is null ? null : PluginFailure.Describe(ex);
        }

        FireAndForget(ReportAggregateAsync);
    }

    private void HandleReconnected(Entry entry)
    {
        lock (_gate)
        {
            entry.ClosedSince = null;
            entry.LastError = null;
            entry.Dirty = true;
        }

        FireAndForget(ReportAggregateAsync);
    }

    /// <summary>
    /// Evaluates the combined state and reports it to the host. Reports run one at a time.
    /// </summary>
    private async Task ReportAggregateAsync()
    {
        // Runs without a token, so a report waits however long the previous one takes.
        await _reportGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var result = await EvaluateAsync(CancellationToken.None).ConfigureAwait(false);
            // With no link left to answer for, nothing is reported and the host keeps its previous
            // state.
            if (result is not null)
                _reporter.Report(result);
        }
        finally
        {
            _reportGate.Release();
        }
    }

    private void FireAndForget(Func<Task> work)
    {
        var task = Task.Run(async () =>
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed report must not surface as an unobserved task exception: the next probe
                // still reports whatever state the link is in.
                _log?.LogDebug(ex, "Reporting a connection change failed; the next probe will correct it.");
            }
        });

        lock (_gate)
        {
            // Completed tasks are pruned on each add so the list stays bounded by the reports
            // still running.
            _inFlight.RemoveAll(t => t.IsCompleted);
            _inFlight.Add(task);
        }
    }

    // Test aid: a report runs asynchronously after a link state change, so a test that fires one and
    // immediately asserts would race it. Waiting turns that into a deterministic read.
    public Task FlushAsync()
    {
        Task[] pending;
        lock (_gate)
            pending = _inFlight.ToArray();
        return Task.WhenAll(pending);
    }

    /// <summary>
    /// Combines the state of every link still worth answering for; <c>null</c> when there is none.
    /// </summary>
    private async Task<PluginConnectionResult?> EvaluateAsync(CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        List<Entry> live;
        lock (_gate)
        {
            live = [];
            foreach (var entry in _entries)
            {
                // State is read from the link itself, so a closure with no Closed event is still
                // seen here.
                var state = entry.Link.State;
                if (state == LiveLinkState.Closed)
                {
                    // A closure found only by polling starts its trust window now.
                    entry.ClosedSince ??= now;
                    // Example: with ClosedTrustedFor of 60 seconds, a link closed 61 seconds ago
                    // is skipped and stops counting.
                    if (now - entry.ClosedSince.Value >= _options.ClosedTrustedFor)
                        continue;
                }
                else
                {
                    entry.ClosedSince = null;
                    if (state == LiveLinkState.Connected)
                        entry.LastError = null;
                }

                live.Add(entry);
            }
        }

        if (live.Count == 0)
            return null;

        // Priority is closed, then reconnecting, then verified, so one closed link makes the whole
        // source Unreachable.
        var closed = live.Find(e => e.Link.State == LiveLinkState.Closed);
        if (closed is not null)
            return PluginConnectionResult.Unreachable(closed.LastError ?? "The connection to the source was lost.");

        var reconnecting = live.Find(e => e.Link.State == LiveLinkState.Reconnecting);
        if (reconnecting is not null)
            return PluginConnectionResult.Connecting(reconnecting.LastError ?? "The connection to the source dropped.");

        // Returns the first link that fails verification, so later links are not verified on this
        // pass.
        foreach (var entry in live)
        {
            var result = await VerifiedAsync(entry, ct).ConfigureAwait(false);
            if (result.State != PluginConnectionState.Connected)
                return result;
        }

        // The error is cleared only after every link verifies.
        lock (_gate)
        {
            foreach (var entry in live)
                entry.LastError = null;
        }

        return PluginConnectionResult.Connected;
    }

    /// <summary>
    /// Returns the link's cached verification while it is still fresh, otherwise verifies it again.
    /// </summary>
    private async Task<PluginConnectionResult> VerifiedAsync(Entry entry, CancellationToken ct)
    {
        // Only one verification per link runs at a time; a concurrent caller waits and then reads
        // the cached result.
        await entry.VerifyGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = _time.GetUtcNow();
            lock (_gate)
            {
                // Example with defaults: a success is reused for 5 minutes, a failure for only 1
                // minute before retrying.
                var trustedFor = entry.Verified?.State == PluginConnectionState.Connected
                    ? _options.VerifiedFor
                    : _options.FailureRetryAfter;
                if (entry.Verified is not null && !entry.Dirty && now - entry.VerifiedAt < trustedFor)
                    return entry.Verified;
            }

            PluginConnectionResult result;
            try
            {
                await entry.Link.VerifyAsync(ct).ConfigureAwait(false);
                result = PluginConnectionResult.Connected;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                result = _classify(ex);
            }

            lock (_gate)
            {
                entry.Verified = result;
                // The time is taken after the round-trip, so the cache window starts from when the
                // answer arrived.
                entry.VerifiedAt = _time.GetUtcNow();
                entry.Dirty = false;
            }

            return result;
        }
        finally
        {
            entry.VerifyGate.Release();
        }
    }

    /// <summary>
    /// A tracked link with its handlers, last error, closure time and cached verification.
    /// </summary>
    private sealed class Entry
    {
        public Entry(ILiveLink link)
        {
            Link = link;
            // A new entry starts dirty so its first evaluation always verifies.
            Dirty = true;
            VerifyGate = new SemaphoreSlim(1, 1);
        }

        public ILiveLink Link { get; }
        public Action<Exception?>? OnReconnecting;
        public Action? OnReconnected;
        public Action<Exception?>? OnClosed;
        public string? LastError;
        public DateTimeOffset? ClosedSince;
        public PluginConnectionResult? Verified;
        public DateTimeOffset VerifiedAt;
        public bool Dirty;
        public readonly SemaphoreSlim VerifyGate;
    }
}
