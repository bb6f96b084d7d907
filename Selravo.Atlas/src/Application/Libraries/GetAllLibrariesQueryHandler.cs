using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Lists libraries from the working tree when no branch is given, otherwise from the committed
/// snapshot at the branch's resolved SHA.
/// </summary>
internal sealed class GetAllLibrariesQueryHandler : IQueryHandler<GetAllLibrariesQuery, IReadOnlyList<LibrarySummary>>
{
    private readonly ILibraryResolver _resolver;
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly IContentSourceFactory _contentSourceFactory;
    private readonly AtlasPersistenceOptions _options;

    public GetAllLibrariesQueryHandler(
        ILibraryResolver resolver,
        IAtlasWriteOrchestrator orchestrator,
        IContentSourceFactory contentSourceFactory,
        AtlasPersistenceOptions options)
    {
        _resolver = resolver;
        _orchestrator = orchestrator;
        _contentSourceFactory = contentSourceFactory;
        _options = options;
    }

    public async Task<Result<IReadOnlyList<LibrarySummary>>> Handle(
        GetAllLibrariesQuery request,
        CancellationToken cancellationToken)
    {
        // No branch requested: read the working tree directly.
        if (string.IsNullOrWhiteSpace(request.Branch))
        {
            return Result.Success(FromWorkingTree());
        }

        // Resolve the branch to a commit SHA, then serve the libraries from the committed
        // snapshot at that SHA.
        var rootPath = _options.DomainsRootPath ?? _options.OntologyPath ?? Environment.CurrentDirectory;

        string? sha;
        try
        {
            sha = await _orchestrator.ResolveReadShaAsync(request.Branch!, cancellationToken);
        }
        catch (GitException)
        {
            // Git metadata unreadable — serve the working tree rather than failing the read.
            return Result.Success(FromWorkingTree());
        }

        // A branch that resolves to no commit falls back to the working tree instead of failing.
        if (sha is null)
        {
            return Result.Success(FromWorkingTree());
        }

        // The source is disposed only when it implements IDisposable; the finally runs even when
        // building the summaries throws.
        var source = _contentSourceFactory.OpenAtSha(rootPath, sha);
        try
        {
            return Result.Success(FromContentSource(source));
        }
        finally
        {
            (source as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    ///     No-branch behaviour: read from the working-tree resolver.
    /// </summary>
    private IReadOnlyList<LibrarySummary> FromWorkingTree()
    {
        var libraryNames = _resolver.GetAllLibraries();
        return libraryNames.Select(name =>
        {
            var path = _resolver.GetLibraryPath(name);
            return new LibrarySummary(
                Name: name,
                Path: $"libraries/{name}.jsonld",
                Description: OntologyMetadataReader.ReadDescriptionFromPath(path),
                IsReadOnly: SystemLibraries.IsReadOnly(name));
        }).ToList();
    }

    /// <summary>
    ///     Branch-serving: list library files from a content source (a committed snapshot at the
    ///     resolved SHA) and build the summaries from the file content.
    /// </summary>
    private IReadOnlyList<LibrarySummary> FromContentSource(IContentSource source)
    {
        var libraryNames = _resolver.GetAllLibraries(source);
        return libraryNames.Select(name =>
        {
            var relative = $"libraries/{name}.jsonld";
            // An unreadable or missing file still yields a summary, just without a description.
            var description = source.TryReadText(relative, out var text) && text is not null
                ? OntologyMetadataReader.ReadDescription(text)
                : null;
            return new LibrarySummary(
                Name: name,
                Path: relative,
                Description: description,
                IsReadOnly: SystemLibraries.IsReadOnly(name));
        }).ToList();
    }
}
