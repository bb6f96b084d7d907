namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// Persistence for draft sessions. The sidecar is the authoritative record of which draft
/// sessions exist: a reload calls <see cref="LoadAll"/> to rebuild the runtime index rather than
/// starting empty.
/// </summary>
public interface IDraftSessionStore
{
    /// <summary>
    /// Loads every persisted session together with whether the load fully succeeded.
    /// </summary>
    /// <remarks>
    /// Returns an empty, <em>healthy</em> index when the sidecar file does not yet exist — that is
    /// genuinely "no sessions." A malformed file returns an empty index marked unhealthy, because
    /// the two cases demand opposite treatment from the orphan sweep: absence is safe to reclaim
    /// against, whereas an unreadable index is indistinguishable from one describing real sessions.
    /// </remarks>
    DraftSessionIndex LoadAll();

    /// <summary>
    /// Creates or updates the sidecar record for a session, matched by (identity, targetBranch).
    /// </summary>
    /// <remarks>
    /// <para>
    /// If the sidecar is unreadable it is <b>quarantined</b> before the write rather than
    /// overwritten in place: the load fallback is an empty, unhealthy index, so writing through it
    /// would replace a file describing real sessions with one that made them unreachable.
    /// </para>
    /// </remarks>
    void Upsert(DraftSession session);

    /// <summary>
    /// Removes the matching session's record when a writer deletes its shadow world.
    /// </summary>
    /// <returns>True when a matching record existed and was removed.</returns>
    bool Remove(string identityId, string targetBranch);
}
