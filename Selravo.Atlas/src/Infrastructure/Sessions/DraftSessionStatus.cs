namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// Lightweight status of a Draft Session relative to its target branch — the ambient
/// awareness payload (Draft session REQ-024, REQ-025). Computed from ref state and a
/// session-scoped changed-path diff; does NOT validate the draft tree, so it is cheap
/// enough to recompute on interaction events. Full validation runs only on explicit
/// Validate/Publish.
/// </summary>
/// <param name="TargetBranch">The target branch this status describes.</param>
/// <param name="HasSession">Whether an active draft session exists for the branch.</param>
/// <param name="DraftBranch">The draft branch ref, when a session is active.</param>
/// <param name="AheadCount">Draft commits not yet published to the target.</param>
/// <param name="BehindCount">Target commits not yet incorporated into the draft.</param>
/// <param name="LastActivityAt">When the session was last used for a mutation, else null.</param>
/// <param name="ChangedDomains">Domains with at least one session-scoped uncommitted change.</param>
/// <param name="ChangedLibraries">Libraries with at least one session-scoped uncommitted change.</param>
/// <param name="OtherChangeCount">Count of session-scoped changed paths outside any domain/library.</param>
public sealed record DraftSessionStatus(
    string TargetBranch,
    bool HasSession,
    string? DraftBranch,
    int AheadCount,
    int BehindCount,
    DateTimeOffset? LastActivityAt,
    IReadOnlyList<string> ChangedDomains,
    IReadOnlyList<string> ChangedLibraries,
    int OtherChangeCount)
{
    /// <summary>Whether the draft and target have both advanced (publish needs a refresh).</summary>
    public bool Diverged => AheadCount > 0 && BehindCount > 0;

    /// <summary>Whether publishing would land at least one commit.</summary>
    public bool CanPublish => HasSession && AheadCount > 0;

    /// <summary>Empty status for a branch with no session and nothing drifted.</summary>
    public static DraftSessionStatus None(string targetBranch) => new(
        TargetBranch: targetBranch,
        HasSession: false,
        DraftBranch: null,
        AheadCount: 0,
        BehindCount: 0,
        LastActivityAt: null,
        ChangedDomains: Array.Empty<string>(),
        ChangedLibraries: Array.Empty<string>(),
        OtherChangeCount: 0);
}
