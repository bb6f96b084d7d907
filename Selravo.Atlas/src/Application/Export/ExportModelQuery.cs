using MediatR;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Application.Import;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Export;

/// <summary>
/// Which authored thing <see cref="ExportModelQuery"/> packages. A domain carries its folder plus its carried
/// libraries; a library carries its own file plus the carried libraries it imports.
/// </summary>
public enum ExportScope
{
    Domain,
    Library
}

/// <summary>
/// Exports a domain — or a library — as a zip. The content is read from the working tree when
/// <paramref name="Branch"/> is null, otherwise from the committed content at that branch.
/// <para>Zip layout: <c>domains/&lt;name&gt;/**</c> (domain scope only) and <c>libraries/*.jsonld</c>, exactly as they
/// sit in the content source. Libraries are followed transitively through their <c>owl:imports</c>; system libraries are
/// environment-hosted and skipped.</para>
/// </summary>
public sealed record ExportModelQuery(
    ExportScope Scope,
    string Name,
    string? Branch) : IQuery<ModelExport>;

/// <summary>
/// The zip bytes plus the client-facing filename.
/// </summary>
public sealed record ModelExport(string FileName, byte[] Content)
{
    public const string ContentType = "application/zip";
}

/// <summary>
/// Walks the content source's <c>domains/&lt;name&gt;/</c> tree (domain exports only) plus the carried library closure
/// and zips the original bytes.
/// </summary>
internal sealed class ExportModelQueryHandler
    : IQueryHandler<ExportModelQuery, ModelExport>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly IContentSourceFactory _contentSourceFactory;
    private readonly AtlasPersistenceOptions _options;

    public ExportModelQueryHandler(
        IAtlasWriteOrchestrator orchestrator, IContentSourceFactory contentSourceFactory,
        AtlasPersistenceOptions options)
    {
        _orchestrator = orchestrator;
        _contentSourceFactory = contentSourceFactory;
        _options = options;
    }

    public async Task<Result<ModelExport>> Handle(ExportModelQuery request, CancellationToken cancellationToken)
    {
        // Only plain path segments are accepted, so the name can't reach outside its folder.
        if (!ModelNames.IsPlainSegment(request.Name))
        {
            return InvalidName(request);
        }

        // Falls back from the domains root to the ontology path and then to the process working
        // directory, so a value is always resolved even with neither option set.
        var rootPath = _options.DomainsRootPath ?? _options.OntologyPath ?? Environment.CurrentDirectory;

        // null branch = the working source; a named branch = that branch's committed content.
        IContentSource source;
        // A whitespace-only branch is treated like null and reads the working tree, not a ref.
        if (string.IsNullOrWhiteSpace(request.Branch))
        {
            source = new DiskContentSource(rootPath);
        }
        else
        {
            string? sha;
            try
            {
                sha = await _orchestrator.ResolveReadShaAsync(request.Branch, cancellationToken);
            }
            catch (GitException)
            {
                // no committed content at that ref for an export to ship
                return NotFound(request);
            }

            // A ref that resolves to no commit gets the same not-found result as a ref git rejects
            // outright.
            if (sha is null)
            {
                return NotFound(request);
            }

            source = _contentSourceFactory.OpenAtSha(rootPath, sha);
        }

        try
        {
            // Any scope other than Domain is exported as a library.
            return request.Scope == ExportScope.Domain
                ? ExportDomain(source, request)
                : ExportLibrary(source, request);
        }
        finally
        {
            (source as IDisposable)?.Dispose();
        }
    }

    private static Result<ModelExport> NotFound(ExportModelQuery request)
        => request.Scope == ExportScope.Domain
            ? Result.Failure<ModelExport>(DomainErrors.DomainNotFound(request.Name, request.Branch))
            : Result.Failure<ModelExport>(LibraryErrors.LibraryNotFound(request.Name, request.Branch));

    private static Result<ModelExport> InvalidName(ExportModelQuery request)
        => Result.Failure<ModelExport>(new Error(
            request.Scope == ExportScope.Domain ? "Domain.InvalidName" : "Library.InvalidName",
            $"{(request.Scope == ExportScope.Domain ? "Domain" : "Library")} name '{request.Name}' is not a valid name",
            ErrorType.Validation));

    /// <summary>
    /// Library carriage policy: system libraries are environment-hosted and not carried; every other library is.
    /// The classification itself is <see cref="SystemLibraries.IsReadOnly"/>.
    /// </summary>
    private static bool IsCarried(string library) => !SystemLibraries.IsReadOnly(library);

    /// <summary>Domain scope: the domain folder plus its carried closure libraries (full transitive walk).</summary>
    private static Result<ModelExport> ExportDomain(IContentSource source, ExportModelQuery request)
    {
        var files = source.List("domains/" + request.Name, "*", true);
        // An empty or missing domain folder is reported as not found instead of producing an
        // archive with no domain files.
        if (files.Count == 0)
        {
            return NotFound(request);
        }

        var entries = new List<(string Path, string Content)>(files.Count);
        var carriedLibraries = new List<string>();
        foreach (var path in files)
        {
            var content = source.ReadText(path);
            entries.Add((path, content));
            // Only .jsonld files are parsed for imports; every listed file is still exported
            // whatever its extension.
            if (path.EndsWith(".jsonld", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Duplicates are allowed here; the closure walk removes them through its found
                    // set.
                    carriedLibraries.AddRange(DomainOntologyImports.Parse(content).Where(IsCarried));
                }
                catch (JsonException)
                {
                    // an unparsable file contributes no libraries; its bytes are still exported
                }
            }
        }

        var libraryEntries = WalkLibraryClosure(source, carriedLibraries);
        var zip = BuildZip(request.Name, entries, libraryEntries);

        return Result.Success(zip);
    }

    /// <summary>Library scope: the library file plus the carried libraries it imports (full transitive walk).</summary>
    private static Result<ModelExport> ExportLibrary(IContentSource source, ExportModelQuery request)
    {
        var libraryFile = "libraries/" + request.Name + ".jsonld";
        if (!source.Exists(libraryFile))
        {
            return NotFound(request);
        }

        // The requested library seeds its own closure, so it ends up in the archive next to what
        // it imports even though no domain entries exist.
        var libraryEntries = WalkLibraryClosure(source, new[] { request.Name });
        return Result.Success(BuildZip(request.Name, Array.Empty<(string Path, string Content)>(), libraryEntries));
    }

    /// <summary>
    /// Transitive library closure: from the seeds, every library's own <c>owl:imports</c> are discovered and carried
    /// too, until a fixpoint. System libraries and imports whose files don't exist are skipped.
    /// </summary>
    private static List<(string Path, string Content)> WalkLibraryClosure(IContentSource source,
        IEnumerable<string> seeds)
    {
        // The case-insensitive set both prevents duplicates and ends cycles: a library is only
        // queued once, so A importing B importing A stops after two reads.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        foreach (var qualified in seeds) { if (found.Add(qualified)) queue.Enqueue(qualified); }

        var entries = new List<(string Path, string Content)>();
        while (queue.Count > 0)
        {
            var qualified = queue.Dequeue();
            var path = "libraries/" + qualified + ".jsonld";
            // A missing library file is skipped quietly, and its imports are never followed.
            if (source.TryReadText(path, out var content) && content is not null)
            {
                entries.Add((path, content));
                IReadOnlyList<string> imports;
                try { imports = DomainOntologyImports.ParseLibraryRefs(content); }
                catch (JsonException) { imports = []; }
                foreach (var import in imports)
                {
                    // Self-imports and system libraries are never queued; a seed is read even if
                    // it is a system library, because only imports pass the IsCarried filter.
                    if (!string.Equals(import, qualified, StringComparison.OrdinalIgnoreCase) && IsCarried(import) && found.Add(import))
                        queue.Enqueue(import);
                }
            }
        }

        return entries;
    }

    /// <summary>Shared zip construction — domain entries in listing order, then library entries in ordinal path order.</summary>
    private static ModelExport BuildZip(string name,
        IReadOnlyList<(string Path, string Content)> domainEntries,
        IReadOnlyList<(string Path, string Content)> libraryEntries)
    {
        // UTF-8 without a BOM, so an exported file that was read without a BOM does not gain one.
        var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        using var stream = new MemoryStream();
        // leaveOpen keeps the memory stream alive after the archive is disposed; disposing the
        // archive is what writes the central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, content) in domainEntries)
            {
                WriteEntry(zip, path, content, utf8NoBom);
            }

            // Ordinal sorting makes the library order stable whatever order the breadth-first walk
            // found them in.
            foreach (var (path, content) in libraryEntries.OrderBy(e => e.Path, StringComparer.Ordinal))
            {
                WriteEntry(zip, path, content, utf8NoBom);
            }
        }

        return new ModelExport(name + ".zip", stream.ToArray());
    }

    private static void WriteEntry(ZipArchive zip, string path, string content, Encoding encoding)
    {
        var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
        using var entryStream = entry.Open();
        var bytes = encoding.GetBytes(content);
        entryStream.Write(bytes, 0, bytes.Length);
    }
}
