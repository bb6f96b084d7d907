using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// The batch-level egress contract the Selravo bridge host drives for one bridge instance.
/// The host pulls change-logs from Atlas, decodes them, and calls OnRowSetAsync for every
/// gap-free sequence-ordered batch grouped by (subscription, type URI). OnRowSetAsync while OnSubscriptionResetAsync is in flight for the same subscription
/// is its caller's defect. Implementations should observe cancellationToken and never
/// complete silently; a throw is terminal for the instance, so a re-attach that would
/// succeed against unchanged inputs is the platform supervisor's job, not the contract's.
/// </summary>
public interface IEgressTarget
{
    /// <summary>
    /// Called once per (subscription, type URI) group per read, with every row of the decoded
    /// batch plus the run's end-of-read cursor map; enabled events only, in ascending sequence
    /// order. The implementation OWNS AND DISPOSES the batch after this returns (it reads EVERY
    /// row first and must not reference rows or column memory afterwards; see EgressBatch).
    /// </summary>
    Task OnRowSetAsync(EgressBatch batch, CancellationToken cancellationToken);

    /// <summary>
    /// Called once per replayed schema-change description, before the new generation's data
    /// batches are delivered. The default implementation is a no-op, so a plugin that does not
    /// type-track writes nothing for these. The implementation OWNS AND DISPOSES the batch
    /// after this returns, exactly as it does data batches.
    /// </summary>
    public Task OnTypeDescriptionAsync(EgressDescriptionBatch batch, CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Recovery ONLY: the subscription aged past Atlas's window, the cursor was adopted at the
    /// CURRENT head, and the host replayed MOST RECENT first, greedily, under the in-memory row
    /// budget until the window was full (a hard backward cap). The replay is CAPPED, so the
    /// target holds exactly the newest N rows of the window and sees none else: the boundary is
    /// the previous per-type max sequence number ("the previous read"), so nothing overlapping
    /// it repeats and a half-window downtime replays half a window. The target should drop any subject state already delivered this
    /// session and flag every consumer that tracks true deltas that the next batch carries a
    /// bounded snapshot composition; subscription.DiversionDir says where suppressed rows went
    /// (human recourse) for subscriptions with DivertOnSessionReset (null otherwise). The host
    /// itself repoints that subscription's per-type named file at the session-reset base, so a
    /// target that persists to per-type named files publishes the recovery set under the SAME
    /// generation-0 identity, silently REPLACING the prior gen file (the recurring-recovery
    /// overwrite; no recovery-session marker exists). Fires ONLY for subscriptions
    /// whose CorrelationGroup is empty. See DESIGN.md "Named publication sinks".
    /// </summary>
    Task OnSubscriptionResetAsync(EgressSubscription subscription, CancellationToken cancellationToken);
}
