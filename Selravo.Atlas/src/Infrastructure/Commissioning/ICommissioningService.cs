using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure.Commissioning;

/// <summary>
/// Commissioning page (plan §4.6/§4.9): snapshot status, a cheap example
/// parity scan, import of built-in-library Examples on the library-domains
/// authority, reopen of a sealed model, and compile warm-up.
/// </summary>
public interface ICommissioningService
{
    /// <summary>
    /// Reads status for the branch without changing anything; the import and reopen calls below
    /// return the same view after their change.
    /// </summary>
    Task<Result<CommissioningView>> GetViewAsync(string branch, CancellationToken ct = default);

    /// <summary>
    /// Import the named Examples (library examples first, each with its
    /// built-in deps), seed each imported domain's EffectivePolicy from its
    /// content manifest, optionally warm compiles, and — last — seal the
    /// commission so a load AFTER import does NOT re-import the examples.
    /// </summary>
    Task<Result<CommissioningView>> ImportAsync(
        IReadOnlyList<string> exampleNames,
        CommitIdentity author,
        string branch,
        CancellationToken ct = default);

    /// <summary>Reopen a sealed model: clear OpenedAt, remember OpenedFrom.</summary>
    Task<Result<CommissioningView>> ReopenAsync(
        CommitIdentity author,
        string branch,
        CancellationToken ct = default);
}
