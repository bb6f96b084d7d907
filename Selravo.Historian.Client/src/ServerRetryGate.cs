using System;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Historian.Client;

/// <summary>
/// Shared retry clock between a <see cref="Client"/> reconnect loop and the periodic
/// server-info read on <c>ClientManager.GetAllAsync</c> /
/// <c>QueueManager.QueueItemAsync</c>. Without it an unreachable historian is retried by two
/// clocks at once - the gap between attempts is the <em>lesser</em> of the two waits.
/// </summary>
/// <remarks>
/// Failures are recorded against the credential in effect at the time, so a new
/// credential always gets a prompt first attempt. <see cref="WaitAsync"/> also returns early when
/// the credential in effect changes, so a caller with a new token is never held behind
/// a slot it didn't join.
/// </remarks>
internal sealed class ServerRetryGate
{
    // Wake-up cadence while waiting, so a credential change is heard
    // within a second rather than only at the end of a multi-minute slot.
    private static readonly TimeSpan Slice = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Read through a delegate on each use, so a replaced TimeProvider takes effect without
    /// rebuilding the gate.
    /// </summary>
    private readonly Func<TimeProvider> _time;
    /// <summary>
    /// Read on every check, so a credential swapped elsewhere is seen without telling the gate.
    /// </summary>
    private readonly Func<string?> _credential;
    private readonly ConnectionRetryLadder _ladder = new();
    private readonly object _sync = new();
    /// <summary>
    /// MinValue means any current time counts as past the quiet period.
    /// </summary>
    private DateTimeOffset _notBefore = DateTimeOffset.MinValue;

    // The credential last failed with. Null once everything is healthy again.
    private string? _failedWith;

    // The last reason, so a new one can be reported straight away instead of being buried
    // inside a backoff interval.
    private string? _lastReason;

    public ServerRetryGate(Func<TimeProvider> time, Func<string?> credential)
    {
        _time = time;
        _credential = credential;
    }

    /// <summary>True while a failure is recorded and not yet cleared.</summary>
    public bool Failing
    {
        get { lock (_sync) { return _failedWith is not null; } }
    }

    /// <summary>True when no failure is recorded, the credential changed since the last failure, or the quiet period has run out.</summary>
    public bool Ready()
    {
        lock (_sync)
        {
            // Any one of the three conditions is enough; a changed credential skips the remaining
            // backoff.
            return _failedWith is null
                || _time().GetUtcNow() >= _notBefore
                || !string.Equals(_credential(), _failedWith, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Records a failure against the current credential and says how long to stay quiet and
    /// whether this is a different reason from the last one.
    /// </summary>
    /// <param name="definitive">Service responded - no amount of waiting will fix it.</param>
    /// <param name="reason">Short human-readable cause, to distinguish a new problem from a repeat.</param>
    public (TimeSpan Wait, bool Changed) Failed(bool definitive, string? reason)
    {
        lock (_sync)
        {
            // Reading and recording the credential inside the lock keeps the reset and the new
            // failure under the same credential.
            var credential = _credential();

            // A different credential is a fresh start: forget the previous one's ladder,
            // or this failure earns the other one's backoff.
            if (_failedWith is not null && !string.Equals(credential, _failedWith, StringComparison.Ordinal))
                _ladder.Reset();

            // Computed only after any reset, so a new credential starts at the bottom of the
            // ladder.
            var wait = _ladder.Next(definitive);

            _notBefore = _time().GetUtcNow() + wait;
            _failedWith = credential;

            // A null reason after a null reason counts as unchanged; the first non-null reason
            // counts as changed.
            var changed = !string.Equals(reason, _lastReason, StringComparison.Ordinal);
            _lastReason = reason;
            return (wait, changed);
        }
    }

    /// <summary>Clears the failure record and zeroes the ladder. Returns true if there was a failure to clear.</summary>
    public bool Succeeded()
    {
        lock (_sync)
        {
            // Read before the fields are cleared so the caller learns whether this success ends an
            // outage.
            var recovering = _failedWith is not null;
            _ladder.Reset();
            _failedWith = null;
            _lastReason = null;
            _notBefore = DateTimeOffset.MinValue;
            return recovering;
        }
    }

    /// <summary>
    /// Waits out <paramref name="wait"/> unless cancellation or a credential change
    /// comes first. Re-reads the live credential on every slice, so a change
    /// takes effect within a second.
    /// </summary>
    public async Task WaitAsync(TimeSpan wait, CancellationToken cancellationToken)
    {
        // The provider is captured once so the deadline and each remaining time come from the same
        // clock.
        var time = _time();
        var deadline = time.GetUtcNow() + wait;

        while (true)
        {
            var remaining = deadline - time.GetUtcNow();
            // Checked before each delay, so a zero or negative wait returns without sleeping.
            if (remaining <= TimeSpan.Zero || CredentialChanged())
                return;

            // Each sleep is at most one Slice; cancellation surfaces as an exception from
            // Task.Delay, not as a normal return.
            await Task.Delay(remaining < Slice ? remaining : Slice, time, cancellationToken)
                      .ConfigureAwait(false);
        }
    }

    /// <summary>True if a new credential is in play, so a wait in progress should end early.</summary>
    private bool CredentialChanged()
    {
        lock (_sync)
        {
            // False when no failure is recorded, so a wait while healthy runs to its full length.
            return _failedWith is not null && !string.Equals(_credential(), _failedWith, StringComparison.Ordinal);
        }
    }
}
