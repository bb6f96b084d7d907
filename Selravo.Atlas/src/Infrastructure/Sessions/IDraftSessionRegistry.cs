/*
 * Tracks draft sessions keyed by identity and target branch, and exposes an Enabled flag. Find and
 * List read existing sessions. AcquireAsync, ResumeAsync and AdoptAsync obtain one: ResumeAsync
 * may return null, and AdoptAsync is tied to a given commit SHA. RollbackAsync and DiscardAsync
 * end sessions, and ReconcileAsync and CollectIdleAsync run maintenance and return reports.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Atlas.Infrastructure.Sessions;

public interface IDraftSessionRegistry
{
    bool Enabled { get; }

    DraftSession? Find(string identityId, string targetBranch);

    IReadOnlyList<DraftSession> List(string? identityId = null);

    Task<DraftSession> AcquireAsync(CommitIdentity identity, string targetBranch, CancellationToken ct);

    Task<DraftSession?> ResumeAsync(CommitIdentity identity, string targetBranch, CancellationToken ct);

    Task<DraftSession> AdoptAsync(CommitIdentity identity, string targetBranch, string commitSha, CancellationToken ct);

    Task RollbackAsync(DraftSession session, CancellationToken ct);

    Task<bool> DiscardAsync(string identityId, string targetBranch, CancellationToken ct);

    Task<DraftSessionMaintenanceReport> ReconcileAsync(CancellationToken ct);

    Task<DraftSessionSweepReport> CollectIdleAsync(CancellationToken ct);
}
