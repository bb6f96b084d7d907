using System.Linq;
using Selravo.Portal.Shared.Messages;
using Microsoft.Extensions.Logging;

namespace Selravo.Portal.Client;

/// <summary>
/// Messages the host did not take, held for it rather than dropped.
///
/// A service must not stop being safety-critical because the Portal is
/// down, so a busy host is expected rather than exceptional and nothing
/// fails on it: the message is held, and taken once the host accepts
/// messages again.
///
/// The store is bounded: only the oldest are given up and the newest
/// kept. One message per key is held, so a fault that keeps recurring
/// while the host is away is one message taken later, not a backlog of
/// the same state.
///
/// A later accepted message of a key supersedes a held one of it: a
/// held Missing is not delivered after the Healthy the host has already
/// taken, because that would undo it.
///
/// How to send and how long to wait between tries are handed in by the
/// caller.
/// </summary>
internal sealed class MessageOutbox : System.IAsyncDisposable
{
    /// <summary>
    /// At 64 held keys a new key evicts the oldest; replacing an existing key never evicts.
    /// </summary>
    internal const int Capacity = 64;

    private readonly System.Func<MessagePayloadDto, System.Threading.CancellationToken, System.Threading.Tasks.Task<SendAttempt>> _send;
    private readonly System.Func<int, System.TimeSpan> _retryDelay;
    private readonly ILogger _logger;
    private readonly string _host;
    private readonly System.Object _gate = new();
    private readonly System.Collections.Generic.List<Held> _held = new();
    private readonly System.Threading.SemaphoreSlim _kick = new(0, 1);

    private System.Threading.CancellationTokenSource? _cts;
    private System.Threading.Tasks.Task? _loop;
    private bool _running;
    private bool _stopped;
    private bool _announced;

    public MessageOutbox(
        System.Func<MessagePayloadDto, System.Threading.CancellationToken, System.Threading.Tasks.Task<SendAttempt>> send,
        System.Func<int, System.TimeSpan> retryDelay,
        ILogger logger,
        string host)
    {
        _send = send;
        _retryDelay = retryDelay;
        _logger = logger;
        _host = host;
    }

    /// <summary>How many messages are held, for a test and for nothing else.</summary>
    internal int Count
    {
        get { lock (_gate) { return _held.Count; } }
    }

    /// <summary>
    /// The held messages, oldest first.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<MessagePayloadDto> Snapshot()
    {
        lock (_gate)
        {
            // A read-only copy, not the held list: it is no way to
            // change what is held.
            return [.. System.Linq.Enumerable.Select(_held, h => h.Message)];
        }
    }

    /// <summary>
    /// Whether the delivery loop is running: what a test asks, having
    /// watched it stop on its own once what it held was taken.
    /// </summary>
    internal bool IsRunning
    {
        get { lock (_gate) { return _running; } }
    }

    public void Hold(MessagePayloadDto message)
    {
        // Key is message name plus instance, so the same message from two instances is held twice.
        var key = KeyOf(message);
        var announce = false;
        lock (_gate)
        {
            if (_stopped)
            {
                // A stopped outbox holds nothing until it is resumed.
                return;
            }

            var existing = _held.FindIndex(h => h.Key == key);
            if (existing >= 0)
            {
                // Same state again while the host is away: the newest is
                // the one that's still true.
                _held[existing] = new Held(key, message);
            }
            else
            {
                if (_held.Count >= Capacity)
                {
                    // The oldest loses, and the newest are what the
                    // present is.
                    _held.RemoveAt(0);
                }

                _held.Add(new Held(key, message));
            }

            // Logged once per episode; the flag is cleared when the loop ends or the outbox stops.
            if (!_announced)
            {
                _announced = true;
                announce = true;
            }

            if (!_running)
            {
                _running = true;
                _cts = new System.Threading.CancellationTokenSource();
                var ct = _cts.Token;
                // Started with no caller token, so the loop outlives the call that held the first
                // message; only StopAsync or an empty store ends it.
                _loop = System.Threading.Tasks.Task.Run(() => RunAsync(ct), System.Threading.CancellationToken.None);
            }
        }

        // Logged outside the lock so logging never holds up senders or the loop.
        if (announce)
        {
            // Once per episode, not per message.
            _logger.LogInformation("{Host} did not take the {Message} message from {Component}; it is held and tried again until it does", _host, message.Message, message.Component);
        }
    }

    /// <summary>
    /// The host accepted <paramref name="message"/>, so a held message
    /// of its key must not be delivered later and overwrite it.
    /// </summary>
    public void Accepted(MessagePayloadDto message)
    {
        var key = KeyOf(message);
        lock (_gate)
        {
            // Only the held message of the same key goes; an accept for a key with nothing held
            // does nothing.
            var held = _held.FindIndex(h => h.Key == key);
            if (held >= 0)
            {
                _held.RemoveAt(held);
            }
        }
    }

    /// <summary>
    /// The host has said it is free to take messages again: wakes the
    /// delivery loop to try what is held now rather than at its next
    /// retry.
    /// </summary>
    public void Kick()
    {
        try
        {
            _kick.Release();
        }
        catch (System.Threading.SemaphoreFullException)
        {
            // One kick already waits for the loop to take, and one is
            // all it ever acts on.
        }
        catch (System.ObjectDisposedException)
        {
            // The unit is stopping; there is nobody left to wake.
        }
    }

    /// <summary>
    /// Lets messages be held again after a stop.
    /// </summary>
    public void Resume()
    {
        lock (_gate)
        {
            _stopped = false;
        }
    }

    /// <summary>
    /// Finishes what is being retried and holds nothing any longer, so
    /// no retrying task is left. Messages are held again once
    /// <see cref="Resume"/> is called: this is not an end, it is a pause.
    /// </summary>
    public async System.Threading.Tasks.Task StopAsync()
    {
        System.Threading.CancellationTokenSource? cts;
        System.Threading.Tasks.Task? loop;

        lock (_gate)
        {
            // Stays stopped until resumed: a message the app is still
            // forwarding as it goes is the race this closes.
            _stopped = true;
            // Loop and token are taken out under the lock, and waited on outside it, since the
            // loop itself takes this lock.
            cts = _cts;
            loop = _loop;
            _cts = null;
            _loop = null;
            _running = false;
            _announced = false;
            // Cleared, not delivered: what was held is given up when stopping.
            _held.Clear();
        }

        if (cts is null)
        {
            return;
        }

        // The caller's wait on the loop ends only once a send in progress observes cancellation.
        cts.Cancel();
        if (loop is not null)
        {
            try
            {
                await loop;
            }
            catch (System.OperationCanceledException)
            {
                // The loop ended the way it was asked to.
            }
            catch (System.Exception)
            {
                // The loop had already stopped itself; there is nothing
                // left to wait for.
            }
        }

        cts.Dispose();
    }

    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        await StopAsync();
        _kick.Dispose();
    }

    private async System.Threading.Tasks.Task RunAsync(System.Threading.CancellationToken ct)
    {
        // How many held messages the host took this episode, to say
        // how it ended.
        var delivered = 0;

        // Reset by nothing but the host taking something or a kick:
        // each failed attempt backs off further, so a Portal that is up
        // but not taking messages is tried gently the longer it stays
        // that way. A kick brings the host's say-so for held messages
        // to be accepted, which is the thing that can change the
        // answer, so it drops back to the prompt schedule.
        var attempt = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The first retry uses attempt 1, and each one after a failed try asks the retry
                // delay for a longer wait.
                attempt++;

                // A kick ends the wait early and resets the backoff; cancellation while waiting
                // throws and ends the loop.
                if (await _kick.WaitAsync(_retryDelay(attempt), ct))
                {
                    attempt = 0;
                }

                var added = await DeliverAsync(ct);
                delivered += added;
                if (added > 0)
                {
                    // The host took something, so its patience with
                    // one that stays refused is what it was.
                    attempt = 0;
                }

                System.Threading.CancellationTokenSource? done = null;
                lock (_gate)
                {
                    // Checked after delivery and under the lock, so a message held meanwhile keeps
                    // the loop running rather than being stranded.
                    if (_held.Count == 0 && !ct.IsCancellationRequested)
                    {
                        // Nothing held: the episode is over and the
                        // host is no longer being tried. The next hold
                        // starts a new one.
                        _running = false;
                        _announced = false;
                        // Taken out under the lock and disposed outside
                        // it; StopAsync then finds nothing to cancel.
                        done = _cts;
                        _cts = null;
                        _loop = null;
                    }
                }

                if (done is not null)
                {
                    done.Dispose();
                    // Zero delivered but nothing held means accepts or non-retryable drops emptied
                    // the store.
                    if (delivered > 0)
                    {
                        _logger.LogInformation("{Host} took the messages that were held for it", _host);
                    }
                    else
                    {
                        _logger.LogDebug("The messages held for {Host} were superseded by newer ones it accepted", _host);
                    }

                    return;
                }
            }
        }
        catch (System.OperationCanceledException)
        {
            // Unit stopped.
        }
        catch (System.Exception exception)
        {
            _logger.LogWarning("The message outbox for {Host} stopped unexpectedly: {Error}", _host, exception.Message);
            lock (_gate)
            {
                // The loop is gone: what is held is still the host's
                // next chance, so a later hold must start one of its
                // own.
                if (!ct.IsCancellationRequested)
                {
                    // The token is left in place; the next hold replaces it without disposing this
                    // one.
                    _running = false;
                }
            }
        }
    }

    /// <summary>
    /// Sends every held message, taking what the host takes and
    /// keeping the rest, and returns how many it took.
    ///
    /// Oldest first, and not onwards past one it keeps: a newer state
    /// must not be delivered while the one before it is still held,
    /// because the host would have it overwritten by the older one when
    /// that takes its turn.
    /// </summary>
    private async System.Threading.Tasks.Task<int> DeliverAsync(System.Threading.CancellationToken ct)
    {
        Held[] held;
        lock (_gate)
        {
            // Sent from a copy so no lock is held across the awaits; entries accepted or replaced
            // meanwhile are simply not found by Remove.
            held = _held.ToArray();
        }

        var delivered = 0;
        foreach (var entry in held)
        {
            lock (_gate)
            {
                // Accepted or replaced since the copy was taken: the host
                // already has something newer of this key.
                if (!_held.Exists(h => ReferenceEquals(h, entry)))
                {
                    continue;
                }
            }

            SendAttempt result;
            try
            {
                result = await _send(entry.Message, ct);
            }
            catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The unit is stopping.
                throw;
            }
            catch (System.Exception exception)
            {
                _logger.LogDebug("Retrying the held {Message} message to {Host} failed: {Error}", entry.Message.Message, _host, exception.Message);
                // A thrown send is treated like a retryable refusal: the rest wait for the next
                // round, in order.
                return delivered;
            }

            if (result.Outcome.Result == MessageSendResult.Sent)
            {
                Remove(entry);
                delivered++;
                continue;
            }

            if (!result.Retryable)
            {
                // The host gave a verdict: retrying it could not change
                // the answer, so it is dropped rather than held.
                Remove(entry);
                _logger.LogDebug("The held {Message} message was dropped: {Host} answered {Result}", entry.Message.Message, _host, result.Outcome.Result);
                continue;
            }

            // The host answers nothing about this message yet, so trying
            // the next would only hear the same thing. Stop here and
            // retry the lot on the same bounded cadence.
            return delivered;
        }

        return delivered;
    }

    private void Remove(Held held)
    {
        lock (_gate)
        {
            // Matched by reference, not key, so a newer message of the same key held during the
            // send is not removed with the old one.
            var index = _held.FindIndex(h => ReferenceEquals(h, held));
            if (index >= 0)
            {
                _held.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// The unit separator keeps a name and instance from running together into another pair's key.
    /// </summary>
    private static string KeyOf(MessagePayloadDto message) => message.Message + "\u001F" + message.Instance;

    /// <summary>
    /// A held message and the key it is coalesced by.
    /// </summary>
    private sealed record Held(string Key, MessagePayloadDto Message);
}
