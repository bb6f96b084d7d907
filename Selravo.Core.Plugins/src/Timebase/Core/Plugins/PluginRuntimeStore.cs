using System.Collections.Concurrent;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Core.Plugins;

/// <summary>
///     The in-memory runtime truth for every plugin instance: its lifecycle state,
///     its retry cycle, the health it reports about itself and the state of its
///     connection. Queries answer from it; it is not the domain state store.
///
///     <para>
///         It is authoritative only while the process lives. Nothing is hydrated
///         or persisted; a fresh process starts clean and a plugin is offline
///         until its worker starts.
///     </para>
/// </summary>
public sealed class PluginRuntimeStore
{
    private readonly PluginRetryPolicy _retry;
    private readonly PluginConnectionOptions _connection;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, Held> _held = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    // A held promotion fires its margin past the grace so the clock
    // has certainly crossed the window by the time the report lands.
    private static readonly TimeSpan PromotionMargin = TimeSpan.FromMilliseconds(250);

    private readonly ConcurrentDictionary<string, PluginInstanceRuntime> _runtime =
        new(StringComparer.Ordinal);

    /// <summary>
    ///     Create the store. The retry policy and connection options fall back to
    ///     their defaults; the clock defaults to the system clock, and tests pass a
    ///     pinned one.
    /// </summary>
    public PluginRuntimeStore(
        PluginRetryPolicy? retryPolicy = null, PluginConnectionOptions? connectionOptions = null,
        TimeProvider? time = null)
    {
        _retry = retryPolicy ?? PluginRetryPolicy.Default;
        _connection = connectionOptions ?? PluginConnectionOptions.Default;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    ///     Raised with the instance id whenever a call changes what the store
    ///     knows about that instance. Handlers must not block;
    ///     <see cref="RaiseChanged" /> (and the promotion timer) marshal nothing
    ///     and do nothing themselves beyond isolating each subscriber.
    /// </summary>
    public event Action<string>? Changed;

    private void RaiseChanged(string id)
    {
        var handlers = Changed;
        if (handlers is null)
        {
            return;
        }

        // Each subscriber runs on its own and its exceptions are swallowed, so one failing handler
        // cannot stop the rest or break the caller. This runs outside the gate, so handlers may
        // call back into the store.
        foreach (var handler in handlers.GetInvocationList().Cast<Action<string>>())
        {
            try { handler(id); }
            catch { /* isolate subscribers */ }
        }
    }

    public PluginInstanceRuntime? Get(string id) =>
        _runtime.TryGetValue(id, out var rt) ? rt : null;

    /// <summary>
    /// The copy is taken entry by entry from a concurrent dictionary. It is a moment-consistent
    /// view per entry, not an atomic snapshot of them all.
    /// </summary>
    public IReadOnlyDictionary<string, PluginInstanceRuntime> Snapshot() =>
        _runtime.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

    /// <summary>
    ///     Record the instance as running. Returns true when this is a new run,
    ///     i.e. the instance was not already recorded as running; a repeat while
    ///     running keeps its original start time, health and connection record.
    /// </summary>
    public bool SetRunning(string id, string typeName, string configHash, long bindingVersion)
    {
        var changed = true;
        using (_gate.EnterScope())
        {
        _runtime.AddOrUpdate(
            id,
            _ => Running(id, typeName, configHash, bindingVersion, null),
            (_, prior) =>
            {
                // The value of changed comes from the update delegate and decides whether the held
                // promotion is cancelled. This is read and acted on inside the gate, so
                // SetConnection cannot arm against the previous run in between.
                changed = prior.State != PluginInstanceState.Running;
                var running = Running(
                    id, typeName, configHash, bindingVersion,
                    changed ? null : prior.RunningSince);

                // A repeat while already Running keeps its connection and
                // health record; a new run starts without them.
                return changed
                    ? running
                    : running with
                    {
                        Connection = prior.Connection,
                        ConnectionReason = prior.ConnectionReason,
                        FailedSince = prior.FailedSince,
                        HealthReason = prior.HealthReason,
                        UnhealthySince = prior.UnhealthySince,
                        ConnectionRun = prior.ConnectionRun,
                    };
            });

        // Any promotion the prior run held must not fire under the new one.
        if (changed)
        {
            CancelHeld(id);
        }
        }

        if (changed)
        {
            RaiseChanged(id);
        }

        return changed;
    }

    private static PluginInstanceRuntime Running(
        string id, string typeName, string configHash, long bindingVersion,
        DateTimeOffset? priorRunningSince) =>
        new(
            id, typeName, PluginInstanceState.Running, null,
            priorRunningSince ?? DateTimeOffset.UtcNow, configHash, bindingVersion, null, 0, null,
            null, null, null, null, 0);

    public bool SetFaulted(string id, string typeName, string reason, string configHash, long bindingVersion = 0)
    {
        var changed = true;
        using (_gate.EnterScope())
        {
        _runtime.AddOrUpdate(
            id,
            _ => Faulted(id, typeName, reason, configHash, failures: 1, bindingVersion),
            (_, prior) =>
            {
                // A bindingVersion of 0 means the caller did not supply one, so the prior version
                // is kept.
                var next = Faulted(id, typeName, reason, configHash,
                    prior.ConsecutiveFailures + 1,
                    bindingVersion != 0 ? bindingVersion : prior.BindingVersion);
                // Only a change of state is announced. A further fault while CoolingDown raises
                // the failure count and moves the due time, but raises no Changed.
                changed = prior.State != next.State;
                return next;
            });

        // A fault outranks an arming that has not fired yet.
        CancelHeld(id);
        }

        if (changed)
        {
            RaiseChanged(id);
        }

        return changed;
    }

    private PluginInstanceRuntime Faulted(
        string id, string typeName, string reason, string configHash,
        int failures, long bindingVersion)
    {
        // A null delay from the policy means no retries are left, so the instance becomes
        // RetryExhausted with no due time.
        var delay = _retry.DelayAfter(failures);
        return new PluginInstanceRuntime(
            id, typeName,
            delay is null ? PluginInstanceState.RetryExhausted : PluginInstanceState.CoolingDown,
            reason, null, configHash, bindingVersion,
            delay is null ? null : DateTimeOffset.UtcNow + delay, failures, null,
            null, null, null, null, 0);
    }

    public bool IsRetryDue(string id, DateTimeOffset now)
    {
        var rt = Get(id);
        return rt is { State: PluginInstanceState.CoolingDown, NextAttemptUtc: { } due }
               && due <= now;
    }

    /// <summary>
    ///     The earliest point any cooling instance is next due — what a supervisor
    ///     sleeps until, woken early by <see cref="Changed" /> when a shorter
    ///     sleep arrives.
    /// </summary>
    public DateTimeOffset? EarliestNextAttempt()
    {
        // Only CoolingDown records carry NextAttemptUtc, since every other constructor and Cleared
        // set it to null. With none, DefaultIfEmpty yields default, which is mapped back to null.
        var due = _runtime.Values.Where(r => r.NextAttemptUtc is not null)
            .Select(r => r.NextAttemptUtc!.Value).DefaultIfEmpty().Min();
        return due == default ? null : due;
    }

    /// <summary>
    ///     Clear the failure cycle — the count and due time describe the last
    ///     cycle, not the next one. A <c>RetryExhausted</c> instance comes back to
    ///     <c>CoolingDown</c>. A change is announced only when the state itself
    ///     changes. An instance vanishing mid-way (deleted meanwhile) is simply
    ///     gone.
    /// </summary>
    public void ResetRetries(string id)
    {
        // This is a lock-free compare-and-swap loop. It retries on a lost race and stops quietly
        // when the id has been removed.
        while (_runtime.TryGetValue(id, out var current))
        {
            var updated = Cleared(current);
            if (!_runtime.TryUpdate(id, updated, current))
            {
                continue;
            }

            // The failure count and due time change silently. Only a RetryExhausted instance
            // coming back to CoolingDown is announced.
            if (updated.State != current.State)
            {
                RaiseChanged(id);
            }

            return;
        }
    }

    /// <summary>
    ///     Say the plugin is reporting a problem.
    ///
    ///     <para>
    ///         The one state a plugin may set on itself. It is informational and
    ///         deliberately nothing else: it burns no retry and touches nothing
    ///         that gates work. Faulted is the plugin saying the <em>instance</em>
    ///         is broken and wants restarting; this is it saying something is
    ///         <em>wrong</em> and that its own retries are handling it.
    ///     </para>
    ///
    ///     <para>
    ///         An idempotent transition: a repeated symptom reports nothing — a
    ///         plugin restating its truth must not look like churn. And it is a
    ///         no-op outside <c>Running</c>.
    ///     </para>
    /// </summary>
    public bool ReportUnhealthy(string id, string reason)
    {
        // This does not take the gate because it touches no held promotion. The TryUpdate loop
        // alone guards against concurrent writers.
        while (_runtime.TryGetValue(id, out var current))
        {
            if (current.State != PluginInstanceState.Running)
            {
                return false;
            }

            // Only an identical reason is a no-op. A changed reason is recorded, while
            // UnhealthySince keeps the start of the first symptom.
            if (string.Equals(current.HealthReason, reason, StringComparison.Ordinal))
            {
                return false;
            }

            var updated = current with
            {
                HealthReason = reason,
                UnhealthySince = current.UnhealthySince ?? DateTimeOffset.UtcNow,
            };
            if (!_runtime.TryUpdate(id, updated, current))
            {
                continue;
            }

            RaiseChanged(id);
            return true;
        }

        return false;
    }

    /// <summary>
    ///     The plugin saying its own symptom has cleared.
    ///
    ///     <para>
    ///         Equally idempotent: a repeated clear — or one arriving for a plugin
    ///         that never reported — changes nothing. Without that, a worker
    ///         restating its health on every successful pass would churn the store and
    ///         announce through <see cref="Changed" />.
    ///     </para>
    /// </summary>
    public bool ReportHealthy(string id)
    {
        while (_runtime.TryGetValue(id, out var current))
        {
            // The check on the symptom comes before the check on state, so a clear that has
            // nothing to clear returns without regard to state.
            if (current.HealthReason is null && current.UnhealthySince is null)
            {
                return false;
            }

            if (current.State != PluginInstanceState.Running)
            {
                return false;
            }

            var updated = current with { HealthReason = null, UnhealthySince = null };
            if (!_runtime.TryUpdate(id, updated, current))
            {
                continue;
            }

            RaiseChanged(id);
            return true;
        }

        return false;
    }

    /// <summary>
    ///     Report whether the plugin can currently reach what it depends on.
    ///
    ///     <para>
    ///         A failure is held through a grace by default: an outage shorter
    ///         than the grace shows as retrying, and is promoted to failed once
    ///         the grace has passed. <paramref name="definitive" /> skips the
    ///         grace for a failure the reporter has verified.
    ///     </para>
    /// </summary>
    public bool SetConnection(
        string id, PluginConnectionState state, string? reason = null, bool definitive = false)
    {
        var changed = false;
        using (_gate.EnterScope())
        {
        while (_runtime.TryGetValue(id, out var current))
        {
            if (current.State != PluginInstanceState.Running)
            {
                // This returns from inside the gate, which the using scope releases. No Changed is
                // raised.
                return false; // a report beyond a stopped run changes nothing
            }

            var at = _time.GetUtcNow();
            var (connection, connectionReason, failedSince, promote) =
                Resolve(current, state, reason, definitive, at);

            if (promote)
            {
                // A reason change alone re-arms nothing — the grace belongs to
                // the outage, so only a new streak (a new FailedSince) restarts
                // the clock.
                if (!_held.TryGetValue(id, out var held) || held.Since != failedSince)
                {
                    CancelHeld(id);
                    held = ArmPromotion(id, failedSince!.Value, at);
                    _held[id] = held;
                }

                // The newest reason seen during the grace is the one the promotion will show, even
                // though the timer was armed by an earlier report.
                held.Reason = reason;
            }
            else
            {
                // Recovery, or a report that settles the state itself: a pending
                // promotion must not fire.
                CancelHeld(id);
            }

            // The comparison covers only what the record shows. Promotion bookkeeping above has
            // already run, so a repeated report can still update the held reason without raising
            // Changed.
            if (current.Connection == connection
                && string.Equals(current.ConnectionReason, connectionReason, StringComparison.Ordinal)
                && current.FailedSince == failedSince)
            {
                break; // a surface nothing sees is a no-op
            }

            var updated = current with
            {
                Connection = connection,
                ConnectionReason = connectionReason,
                FailedSince = failedSince,
            };
            if (!_runtime.TryUpdate(id, updated, current))
            {
                // Another writer replaced the record between the read and the update. The loop
                // re-resolves against the new record, which may no longer be Running.
                continue; // raced; re-read and re-decide on the fresh truth
            }

            changed = true;
            break;
        }
        }

        if (changed)
        {
            RaiseChanged(id);
        }

        return changed;
    }

    /// <summary>
    ///     Forget this instance's connection observation, so its next report is
    ///     treated as the first. The connection run counter advances, and any
    ///     pending promotion is cancelled with the rest. A no-op outside
    ///     <c>Running</c>.
    /// </summary>
    public bool RestartConnection(string id)
    {
        var changed = false;
        using (_gate.EnterScope())
        {
        while (_runtime.TryGetValue(id, out var current))
        {
            if (current.State != PluginInstanceState.Running)
            {
                return false;
            }

            var updated = current with
            {
                ConnectionRun = current.ConnectionRun + 1,
                Connection = null,
                ConnectionReason = null,
                FailedSince = null,
            };
            if (!_runtime.TryUpdate(id, updated, current))
            {
                continue;
            }

            // Cancelling the held promotion only after a successful update keeps a lost race from
            // dropping a timer that the fresh record still needs.
            CancelHeld(id);
            changed = true;
            break;
        }
        }

        if (changed)
        {
            RaiseChanged(id);
        }

        return changed;
    }

    /// <summary>
    ///     Apply the grace rule to one report. A failure inside the grace resolves
    ///     to <c>Retrying</c> and asks for a promotion to be armed; once the grace
    ///     has passed it resolves to <c>Failed</c>. Both keep the time the streak
    ///     began.
    /// </summary>
    private (PluginConnectionState Connection, string? Reason, DateTimeOffset? FailedSince, bool Promote)
        Resolve(
            PluginInstanceRuntime current, PluginConnectionState state, string? reason,
            bool definitive, DateTimeOffset now)
    {
        switch (state)
        {
            case PluginConnectionState.Connected:
            case PluginConnectionState.NotApplicable:
            case PluginConnectionState.NotChecked:
                return (state, null, null, false);

            case PluginConnectionState.Degraded:
                return (state,
                    string.IsNullOrWhiteSpace(reason) ? null : reason, null, false);

            // Stated outside the grace: a verified failure is failed at once.
            case PluginConnectionState.Failed when definitive:
                return (PluginConnectionState.Failed, StatedFailure(reason),
                    current.FailedSince ?? now, false);
        }

        // The streak is anchored at the first failure of the outage and kept through later
        // reports. Only a report that clears FailedSince, such as Connected, Degraded or a
        // restart, starts a new anchor.
        var anchor = current.FailedSince ?? now;
        // The grace boundary is inclusive. A report at exactly the grace after the anchor resolves
        // straight to Failed and arms nothing.
        if (now - anchor >= _connection.Grace)
        {
            return (PluginConnectionState.Failed, Retrying(StatedFailure(reason)), anchor, false);
        }

        return (PluginConnectionState.Retrying,
            string.IsNullOrWhiteSpace(reason) ? null : Retrying(reason), anchor, true);
    }

    private static string StatedFailure(string? reason) =>
        string.IsNullOrWhiteSpace(reason) ? "The connection could not be made." : reason;

    /// <summary>
    ///     The live reason while the connection may yet heal: the reporter's
    ///     observation, restated as a plugin that is trying again — "Connecting
    ///     to a timebase server" becomes "... Retrying.", "is unreachable"
    ///     becomes "is unreachable. Retrying." Idempotent for a reason that
    ///     already says it.
    /// </summary>
    internal static string Retrying(string reason)
    {
        var trimmed = reason.TrimEnd();
        if (trimmed.EndsWith("Retrying.", StringComparison.Ordinal))
        {
            return trimmed;
        }

        if (!trimmed.EndsWith('.') && !trimmed.EndsWith('!') && !trimmed.EndsWith('?'))
        {
            trimmed += ".";
        }

        return trimmed + " Retrying.";
    }

    private Held ArmPromotion(string id, DateTimeOffset since, DateTimeOffset now)
    {
        // The promotion fires when the grace measured from the start of the streak ends, not from
        // this report. Example: with a 30 s grace, a streak that began at 10:00:00 and was armed
        // at 10:00:12 waits 18 s plus the margin. A streak already past its grace fires at once
        // plus the margin.
        var due = (since + _connection.Grace) - now;
        if (due < TimeSpan.Zero)
        {
            due = TimeSpan.Zero;
        }

        var held = new Held(since, reason: null);
        // The callback captures this exact Held, so Promote can use reference equality to tell it
        // from a later arming for the same id.
        held.Timer = _time.CreateTimer(
            _ => Promote(id, held), null, due + PromotionMargin, Timeout.InfiniteTimeSpan);
        return held;
    }

    /// <summary>
    ///     Fire <em>this</em> arming: still the pending one for the instance,
    ///     still the same streak, still nothing that would make it false. Any
    ///     other fate cancels first; this backstops the timing edges where the
    ///     cancellation lost the race to the firing.
    /// </summary>
    private void Promote(string id, Held held)
    {
        var changed = false;
        using (_gate.EnterScope())
        {
            // A timer that was already running when CancelHeld disposed it can still reach this
            // point. The reference check makes a superseded or cancelled arming do nothing.
            if (!_held.TryGetValue(id, out var current) || !ReferenceEquals(current, held))
            {
                return; // cancelled or superseded before it could fire
            }

            while (_runtime.TryGetValue(id, out var rt))
            {
                // The promotion only holds while the same outage is still showing as Retrying in
                // the same run. A recovery, a new streak or a stopped instance all mean it no
                // longer applies.
                if (rt.State != PluginInstanceState.Running
                    || rt.Connection != PluginConnectionState.Retrying
                    || rt.FailedSince != held.Since)
                {
                    break; // the streak ended
                }

                var updated = rt with
                {
                    Connection = PluginConnectionState.Failed,
                    ConnectionReason = Retrying(StatedFailure(held.Reason)),
                };
                if (!_runtime.TryUpdate(id, updated, rt))
                {
                    continue;
                }

                changed = true;
                break;
            }

            // This runs whether or not the promotion applied. The held entry is spent, and leaving
            // it in place would let SetConnection treat the streak as already armed.
            CancelHeld(id);
        }

        if (changed)
        {
            RaiseChanged(id);
        }
    }

    private void CancelHeld(string id)
    {
        if (_held.TryRemove(id, out var held))
        {
            held.Timer?.Dispose();
        }
    }

    /// <summary>
    ///     The record with its failure cycle cleared: no due time, no failures,
    ///     and <c>RetryExhausted</c> brought back to <c>CoolingDown</c>.
    /// </summary>
    private static PluginInstanceRuntime Cleared(PluginInstanceRuntime current) =>
        current with
        {
            State = current.State == PluginInstanceState.RetryExhausted ? PluginInstanceState.CoolingDown : current.State,
            NextAttemptUtc = null,
            ConsecutiveFailures = 0,
        };

    /// <returns>
    ///     True when this call changed the instance's state; that change is
    ///     announced through <see cref="Changed" />.
    /// </returns>
    public bool SetState(
        string id, string typeName, PluginInstanceState state, string configHash = "")
    {
        var changed = true;
        using (_gate.EnterScope())
        {
        _runtime.AddOrUpdate(
            id,
            _ => new PluginInstanceRuntime(
                    id, typeName, state, null, null, "", 0, null, 0, null,
                    null, null, null, null, 0)
                { ConfigHash = configHash },
            (_, prior) =>
            {
                // Setting Running again keeps RunningSince. Any other state drops the health and
                // connection record, because those describe a live run only.
                changed = prior.State != state;
                return prior with
                {
                    TypeName = typeName,
                    State = state,
                    ConfigHash = configHash.Length > 0 ? configHash : prior.ConfigHash,
                    RunningSince = state == PluginInstanceState.Running
                        ? (changed ? DateTimeOffset.UtcNow : prior.RunningSince)
                        : null,
                    FailureReason = state == PluginInstanceState.CoolingDown ? prior.FailureReason : null,
                    HealthReason = state == PluginInstanceState.Running ? prior.HealthReason : null,
                    UnhealthySince = state == PluginInstanceState.Running ? prior.UnhealthySince : null,
                    Connection = state == PluginInstanceState.Running ? prior.Connection : null,
                    ConnectionReason =
                        state == PluginInstanceState.Running ? prior.ConnectionReason : null,
                    FailedSince = state == PluginInstanceState.Running ? prior.FailedSince : null,
                };
            });

        // Only a Running instance can have a promotion pending. Leaving Running must cancel it so
        // the timer cannot fire into a later run.
        if (state != PluginInstanceState.Running)
        {
            CancelHeld(id);
        }
        }

        if (changed)
        {
            RaiseChanged(id);
        }

        return changed;
    }

    public void ResetAllRetries()
    {
        // Each id is reset on its own. An id added or removed during the loop may or may not be
        // visited.
        foreach (var id in _runtime.Keys)
        {
            ResetRetries(id);
        }
    }

    public void Remove(string id)
    {
        bool removed;
        using (_gate.EnterScope())
        {
        // The promotion is cancelled under the same gate as the removal, so Promote cannot find a
        // Held for an instance that is gone.
        removed = _runtime.TryRemove(id, out _);
        CancelHeld(id);
        }

        if (removed)
        {
            RaiseChanged(id);
        }
    }

    /// <summary>
    ///     A pending promotion: the streak it belongs to, its timer and the
    ///     newest reason reported during the grace.
    /// </summary>
    private sealed class Held
    {
        public Held(DateTimeOffset since, string? reason)
        {
            Since = since;
            Reason = reason;
        }

        public DateTimeOffset Since { get; }

        public ITimer? Timer { get; set; }

        public string? Reason { get; set; }
    }
}
