namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// A registered draft session — one identity, one target branch, one durable
/// workspace. Identity binding satisfies Draft session REQ-007.
/// </summary>
public sealed record DraftSession(
    string IdentityId,
    string DisplayName,
    string TargetBranch,
    string DraftBranch,
    string WorktreePath,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastActivityAt)
{
    /// <summary>Whether this session belongs to the supplied identity on the supplied branch.</summary>
    public bool Matches(string identityId, string targetBranch) =>
        string.Equals(IdentityId, identityId, StringComparison.Ordinal) &&
        string.Equals(TargetBranch, targetBranch, StringComparison.Ordinal);
}
