namespace Selravo.Atlas.Application.Import;

using Selravo.Atlas.Application.Git;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Domain.Abstractions;

/// <summary>
/// The content an import is checked against: the committed content of the branch (the caller's
/// draft head when one is open), read the same way an export reads it.
/// </summary>
internal static class ModelImportContentSource
{
    public static async Task<Result<IContentSource>> ResolveAsync(
        IAtlasWriteOrchestrator orchestrator,
        IContentSourceFactory contentSourceFactory,
        AtlasPersistenceOptions options,
        ImportScope scope,
        string? branch,
        CancellationToken ct)
    {
        var rootPath = options.DomainsRootPath ?? options.OntologyPath ?? Environment.CurrentDirectory;

        // A blank branch reads the working tree, as an export does.
        if (string.IsNullOrWhiteSpace(branch))
        {
            return Result.Success<IContentSource>(new DiskContentSource(rootPath));
        }

        string? sha;
        try
        {
            sha = await orchestrator.ResolveReadShaAsync(branch, ct);
        }
        catch (GitException)
        {
            return Result.Failure<IContentSource>(GitErrors.BranchNotFound(branch));
        }

        return sha is null
            ? Result.Failure<IContentSource>(GitErrors.BranchNotFound(branch))
            : Result.Success(contentSourceFactory.OpenAtSha(rootPath, sha));
    }
}
