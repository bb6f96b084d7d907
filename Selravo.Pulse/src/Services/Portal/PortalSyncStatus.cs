namespace Selravo.Pulse.Services.Portal;

/// <summary>
/// The startup sync's one question: have the Mediator's users and licence
/// been reconciled into this Pulse's local repositories?
///
/// Singleton cache of the repository's <c>LastSyncAt</c>
/// (<c>ISyncStateRepository</c>), so the status endpoint never
/// touches storage.
/// </summary>
public interface IPortalSyncStatus
{
    /// <summary>
    /// When the last startup sync completed. <c>null</c> means it has not
    /// run since the Pulse installation was created.
    /// </summary>
    DateTime? LastSyncAt { get; }
}

/// <inheritdoc cref="IPortalSyncStatus"/>
public sealed class PortalSyncStatus : IPortalSyncStatus
{
    /// <summary>
    /// The lock makes each read and write of the nullable DateTime whole, so a reader never sees a
    /// half-written value.
    /// </summary>
    private readonly object _gate = new();
    private DateTime? _lastSyncAt;

    /// <summary>
    /// Records that a startup sync landed. <b>Success-only</b> — a sync
    /// that failed leaves the prior value: the instant must always name a
    /// real reconciliation, never an attempt. The bit is
    /// <c>LastSyncAt is not null</c>.
    /// </summary>
    public void MarkSynced(DateTime utcNow)
    {
        lock (_gate)
        {
            // The new value always overwrites the old one, even if it is an earlier instant.
            // Callers pass UTC.
            _lastSyncAt = utcNow;
        }
    }

    /// <inheritdoc/>
    public DateTime? LastSyncAt
    {
        get
        {
            lock (_gate)
            {
                return _lastSyncAt;
            }
        }
    }
}
