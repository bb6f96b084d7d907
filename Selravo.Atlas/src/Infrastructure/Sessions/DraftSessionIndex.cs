namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// The persisted draft sessions, together with whether the sidecar could be read at all.
/// </summary>
public sealed record DraftSessionIndex(IReadOnlyList<DraftSession> Sessions, bool IsHealthy);
