namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// What one orphan-reclamation pass changed.
/// </summary>
public sealed record DraftSessionMaintenanceReport(
    int WorktreesReclaimed,
    int RecordsDropped,
    int UnattributedBranches);
