using Selravo.Atlas.Infrastructure.Git;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Read-path counterpart of <c>Selravo.Atlas.Services.Kernel.Compilation.BranchOntologySource</c> (write-path):
/// resolves the tip of <c>refs/heads/{branch}</c> against the configured ontology root's git repo and
/// opens a Treefish <see cref="IContentSource"/> pinned to that commit — for the three Explorer-served
/// endpoints (<c>/api/documents/&#42;</c>, <c>/api/documents/&#42;/codes</c>, <c>/api/explorer/tree</c>)
/// that accept a <c>?branch=</c> query parameter. <c>Selravo.Atlas.Api</c> cannot reference
/// <c>Selravo.Atlas.Services.Kernel</c> directly (compile-time DAG, OINFR-E Phase 1), so this static
/// lives in <c>Selravo.Atlas.Infrastructure</c>.
///
/// Branch semantics (matching the Explorer endpoints' lenient contract): an absent branch returns the
/// default <see cref="DiskContentSource"/> at the configured ontology root with no git dependency;
/// an unknown (or unresolvable) branch returns <c>null</c> so the caller maps it to 404; a known branch
/// returns a content source frozen at that commit's tree (immutable — Head moving later doesn't shift
/// a long-running read partway through a response). Per the Explorer read-path invariant
/// (<c>TBIM-INFRA-EXPLORER-READ-BRANCH</c>), the caller MUST NOT fall back to <c>AtlasPersistence</c> /
/// the ReactorCell on a null result — it 404s instead. Branch is a *read-only navigational preview*
/// surface; Atlas's write/act loop stays bound to Head, and Portal's live data path
/// (<c>/api/portal/data</c>) is unaffected.
/// </summary>
public static class BranchContentSource
{
    public static string NotFoundDetail(string branch) => $"Branch '{branch}' not found";

    public static async Task<IContentSource?> OpenAsync(
        IAtlasWriteOrchestrator orchestrator,
        IContentSourceFactory factory,
        string rootPath,
        string? branch,
        CancellationToken ct)
    {
        // Whitespace counts as absent, so "?branch= " reads the working disk root and does not
        // 404.
        if (string.IsNullOrWhiteSpace(branch))
            return new DiskContentSource(rootPath);

        string? sha;
        try
        {
            // Git failures and unresolvable branches both map to null, so the caller cannot tell
            // an unknown branch apart from a git error.
            sha = await orchestrator.ResolveReadShaAsync(branch, ct);
        }
        catch (GitException)
        {
            return null;
        }

        return sha is null ? null : factory.OpenAtSha(rootPath, sha);
    }
}
