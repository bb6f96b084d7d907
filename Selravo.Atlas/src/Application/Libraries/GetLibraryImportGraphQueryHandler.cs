using System.Text.Json;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Resolves the full library import graph on a branch as a name → direct-imports map, reading
/// every library's file from the tree rather than only those in the branch overlay.
/// </summary>
internal sealed class GetLibraryImportGraphQueryHandler : IQueryHandler<GetLibraryImportGraphQuery, IReadOnlyDictionary<string, IReadOnlyList<string>>>
{
    private readonly ILibraryResolver _resolver;
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly IContentSourceFactory _contentSourceFactory;
    private readonly AtlasPersistenceOptions _options;

    public GetLibraryImportGraphQueryHandler(ILibraryResolver resolver, IAtlasWriteOrchestrator orchestrator, IContentSourceFactory contentSourceFactory, AtlasPersistenceOptions options)
    {
        _resolver = resolver;
        _orchestrator = orchestrator;
        _contentSourceFactory = contentSourceFactory;
        _options = options;
    }

    public async Task<Result<IReadOnlyDictionary<string, IReadOnlyList<string>>>> Handle(GetLibraryImportGraphQuery request, CancellationToken cancellationToken)
    {
        // The root is only used for the commit-based read; it falls back from DomainsRootPath to
        // OntologyPath to the current directory.
        var rootPath = _options.DomainsRootPath ?? _options.OntologyPath ?? Environment.CurrentDirectory;
        string? sha;
        try
        {
            // A Git error is treated the same as a branch with no commit: both drop to the working
            // tree.
            sha = await _orchestrator.ResolveReadShaAsync(request.Branch, cancellationToken);
        }
        catch (GitException)
        {
            return Result.Success(FromWorkingTree());
        }

        if (sha is null)
        {
            return Result.Success(FromWorkingTree());
        }

        // The content source is disposed when Handle returns, which is safe because
        // FromContentSource builds the whole map synchronously before then.
        using var contentSource = _contentSourceFactory.OpenAtSha(rootPath, sha);
        return Result.Success(FromContentSource(contentSource));
    }

    /// <summary>Working-tree fallback — used when the branch cannot be resolved to a commit.</summary>
    private IReadOnlyDictionary<string, IReadOnlyList<string>> FromWorkingTree()
    {
        // The ordinal comparer keeps names that differ only in case as separate keys.
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var name in _resolver.GetAllLibraries())
        {
            var path = _resolver.GetLibraryPath(name);
            map[name] = ParseImportsFromDisk(path, name);
        }
        return map;
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<string>> FromContentSource(IContentSource source)
    {
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        // A file whose text cannot be read still gets its key, with an empty list, so it shows up
        // as a library with no imports.
        foreach (var file in source.List("libraries", "*.jsonld", false))
        {
            // For example, "libraries/geo.jsonld" becomes the key "geo".
            var name = Path.GetFileNameWithoutExtension(file);
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            map[name] = source.TryReadText(file, out var text) && text is not null
                ? ParseImports(text, name)
                : Array.Empty<string>();
        }
        return map;
    }

    private static IReadOnlyList<string> ParseImportsFromDisk(string? libraryPath, string selfName)
    {
        try
        {
            // A library the resolver knows but whose file is gone counts as having no imports.
            if (string.IsNullOrEmpty(libraryPath) || !File.Exists(libraryPath))
            {
                return Array.Empty<string>();
            }
            return ParseImports(File.ReadAllText(libraryPath), selfName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static IReadOnlyList<string> ParseImports(string libraryJson, string selfName)
    {
        try
        {
            using var doc = JsonDocument.Parse(libraryJson);
            // A root that is not an object, or a "@context" that is a single string or object,
            // gives no imports.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("@context", out var context) || context.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            var imports = new List<string>();
            foreach (var element in context.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.String)
                {
                    continue;
                }
                var entry = element.GetString();
                if (entry is null || !entry.EndsWith(".jsonld", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // For example, "../libraries/geo.jsonld" yields "geo"; a library listing itself is
                // dropped (matched case-sensitively), while repeated entries are kept.
                var candidate = Path.GetFileNameWithoutExtension(entry);
                if (!string.Equals(candidate, selfName, StringComparison.Ordinal))
                {
                    imports.Add(candidate);
                }
            }
            return imports;
        }
        catch (JsonException)
        {
            // Text that is not valid JSON counts as a library with no imports.
            return Array.Empty<string>();
        }
    }
}
