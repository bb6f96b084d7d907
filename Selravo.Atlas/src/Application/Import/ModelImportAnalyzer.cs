/*
 * Reads an uploaded zip of domain folders and library ontologies and decides, for each one,
 * whether it can be imported onto the content source given to the constructor. Analyze runs the
 * steps in a fixed order: ReadArchive sorts entries into domain files and library bytes, then each
 * library's carried imports are parsed, library items are built and blocks are spread among them
 * until nothing changes, and only then are domain items built. Domains come last because
 * DomainItem reads the settled library statuses from allItems. Problems are added to one shared
 * errors list instead of being thrown, so a partly readable archive still yields an analysis.
 */
namespace Selravo.Atlas.Application.Import;

using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Reads an exported model archive (<c>domains/&lt;name&gt;/**</c> and <c>libraries/*.jsonld</c>, as
/// <c>ExportModelQuery</c> writes it) and compares every domain and library in it with what the
/// branch holds:
///   a domain whose folder exists is <see cref="ModelImportStatus.Exists"/>;
///   a library whose file exists is <see cref="ModelImportStatus.Identical"/> when the bytes match and
///   <see cref="ModelImportStatus.Blocked"/> when they differ;
///   an item that needs a library that is blocked, or neither in the archive nor on the branch, is
///   <see cref="ModelImportStatus.Blocked"/>; everything else is <see cref="ModelImportStatus.New"/>.
/// System libraries are hosted by the environment and are never carried or required.
/// </summary>
internal sealed class ModelImportAnalyzer
{
    private const string DomainKind = "domain";
    private const string LibraryKind = "library";

    private readonly IContentSource _source;
    private readonly string? _branch;
    /// <summary>
    /// Cap on the summed uncompressed sizes of the content entries, counted as the archive is read.
    /// </summary>
    private readonly long _maxExpandedBytes;

    public ModelImportAnalyzer(IContentSource source, string? branch, long maxExpandedBytes)
    {
        _source = source;
        _branch = branch;
        _maxExpandedBytes = maxExpandedBytes;
    }

    public ModelImportAnalysis Analyze(ImportScope scope, byte[] archive)
    {
        var errors = new List<ModelImportError>();
        var domainFiles = new Dictionary<string, List<(string Path, byte[] Content)>>(StringComparer.Ordinal);
        var libraryFiles = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        // ReadArchive may stop early on an unreadable zip or on the size cap; whatever was read
        // before that is still analysed.
        ReadArchive(archive, domainFiles, libraryFiles, errors);

        // Carried imports of every library in the archive.
        var libraryImports = libraryFiles.ToDictionary(
            kv => kv.Key,
            kv => CarriedImports(kv.Key, Encoding.UTF8.GetString(kv.Value), errors),
            StringComparer.Ordinal);

        var allItems = new Dictionary<string, ModelImportItem>(StringComparer.Ordinal);
        foreach (var (name, content) in libraryFiles)
        {
            allItems[name] = LibraryItem(name, content, libraryImports);
        }

        // A library that is fine on its own is blocked when one it needs cannot be had; repeated
        // until no more change, since a block can pass along a chain of imports.
        bool changed;
        // Statuses here only move from New to Blocked, never back, so the loop ends. Example: if
        // library B's file on the branch differs, B is already Blocked, and library A that
        // requires B turns Blocked on the first pass with B's reason quoted.
        do
        {
            changed = false;
            foreach (var name in libraryFiles.Keys)
            {
                var item = allItems[name];
                // MissingOrBlocked reports the first offending library in the order of
                // RequiredLibraries.
                if (item.Status is ModelImportStatus.New && MissingOrBlocked(item.RequiredLibraries, allItems) is { } reason)
                {
                    allItems[name] = item with { Status = ModelImportStatus.Blocked, Reason = reason };
                    changed = true;
                }
            }
        } while (changed);

        foreach (var (name, files) in domainFiles)
        {
            allItems[name] = DomainItem(name, files, libraryImports, allItems, errors);
        }

        // Scope only picks which items the inspection lists; allItems and the file maps still
        // cover both kinds.
        var items = scope == ImportScope.Domain
            ? domainFiles.Keys.Select(n => allItems[n])
            : libraryFiles.Keys.Select(n => allItems[n]);

        var inspection = new ModelImportInspection(
            scope,
            items.OrderBy(i => i.Name, StringComparer.Ordinal).ToList(),
            errors);

        return new ModelImportAnalysis(
            inspection,
            allItems,
            domainFiles.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<(string Path, byte[] Content)>)kv.Value, StringComparer.Ordinal),
            libraryFiles);
    }

    private void ReadArchive(
        byte[] archive,
        Dictionary<string, List<(string Path, byte[] Content)>> domainFiles,
        Dictionary<string, byte[]> libraryFiles,
        List<ModelImportError> errors)
    {
        ZipArchive zip;
        try
        {
            // Only InvalidDataException is turned into an error; other exceptions propagate to the
            // caller.
            zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read);
        }
        catch (InvalidDataException ex)
        {
            errors.Add(new ModelImportError(string.Empty, string.Empty, $"The archive is not a readable zip file: {ex.Message}"));
            return;
        }

        using (zip)
        {
            long expanded = 0;
            foreach (var entry in zip.Entries)
            {
                // Backslashes are normalised so the segment checks below see the same shape for
                // every archive.
                var path = entry.FullName.Replace('\\', '/');
                // Directory entries carry no content.
                if (path.EndsWith('/')) continue;

                var segments = path.Split('/');
                // Refuses absolute paths and empty, "." or ".." segments, such as "domains//x/a"
                // or "domains/../x/a".
                if (path.StartsWith('/') || segments.Any(s => s is "" or "." or ".."))
                {
                    errors.Add(new ModelImportError(path, string.Empty, $"Archive entry '{path}' is not a plain relative path."));
                    continue;
                }

                // Entry.Length is the uncompressed size declared for the entry; rejected entries
                // and directory entries never reach this sum.
                expanded += entry.Length;
                if (expanded > _maxExpandedBytes)
                {
                    // Integer division, so a cap of 10485760 bytes prints as 10 MB.
                    errors.Add(new ModelImportError(path, string.Empty,
                        $"The archive expands to more than {_maxExpandedBytes / 1_048_576L} MB."));
                    // Returns rather than continues, so no later entry is read once the cap is
                    // passed.
                    return;
                }

                // At least three segments means a file inside domains/<name>/; a file directly
                // under domains/ falls through to the error branch.
                if (segments.Length >= 3 && segments[0] == "domains" && ModelNames.IsPlainSegment(segments[1]))
                {
                    if (!domainFiles.TryGetValue(segments[1], out var files))
                    {
                        domainFiles[segments[1]] = files = new List<(string Path, byte[] Content)>();
                    }
                    files.Add((path, ReadAll(entry)));
                }
                else if (segments.Length == 2 && segments[0] == "libraries"
                         && segments[1].EndsWith(".jsonld", StringComparison.Ordinal)
                         && ModelNames.IsPlainSegment(segments[1][..^".jsonld".Length]))
                {
                    // "libraries/units.jsonld" yields the name "units".
                    var name = segments[1][..^".jsonld".Length];
                    // System libraries are hosted by the environment; a carried copy is ignored.
                    if (!SystemLibraries.IsReadOnly(name))
                    {
                        libraryFiles[name] = ReadAll(entry);
                    }
                }
                else
                {
                    errors.Add(new ModelImportError(path, string.Empty,
                        $"Archive entry '{path}' is neither under domains/<name>/ nor a libraries/<name>.jsonld file."));
                }
            }
        }
    }

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static IReadOnlyList<string> CarriedImports(string name, string content, List<ModelImportError> errors)
    {
        try
        {
            // System libraries are dropped and duplicates removed; only JSON parse errors are
            // caught.
            return DomainOntologyImports.Parse(content).Where(l => !SystemLibraries.IsReadOnly(l)).Distinct(StringComparer.Ordinal).ToList();
        }
        catch (JsonException ex)
        {
            errors.Add(new ModelImportError(name, name, $"'{name}' is not parseable JSON: {ex.Message}"));
            // An unparseable file counts as importing nothing, so its item is still judged on
            // everything else.
            return [];
        }
    }

    // The transitive closure of carried imports, following the archive's libraries.
    private static IReadOnlyList<string> Closure(IEnumerable<string> seeds, IReadOnlyDictionary<string, IReadOnlyList<string>> libraryImports)
    {
        // Breadth-first walk that includes the seeds themselves; libraries not in the archive are
        // listed but not expanded, and the seen set stops cycles. Example: seeds [A], A imports
        // [B], B imports [A, C] gives [A, B, C].
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>(seeds);
        while (queue.Count > 0)
        {
            var library = queue.Dequeue();
            if (!seen.Add(library)) continue;
            found.Add(library);
            if (libraryImports.TryGetValue(library, out var next))
            {
                foreach (var n in next) queue.Enqueue(n);
            }
        }
        return found;
    }

    private ModelImportItem LibraryItem(string name, byte[] content, IReadOnlyDictionary<string, IReadOnlyList<string>> libraryImports)
    {
        var text = Encoding.UTF8.GetString(content);
        // A cycle leads back to the library itself, so it is removed from its own requirements.
        var required = Closure(libraryImports[name], libraryImports).Where(l => l != name).ToList();
        var path = $"libraries/{name}.jsonld";

        // The branch copy is compared as decoded text with ordinal equality, so any difference in
        // whitespace or encoding makes it Blocked.
        if (_source.TryReadText(path, out var existing) && existing is not null)
        {
            return string.Equals(existing, text, StringComparison.Ordinal)
                ? new ModelImportItem(name, LibraryKind, name, OntologyMetadataReader.ReadDescription(text), required, ModelImportStatus.Identical)
                : new ModelImportItem(name, LibraryKind, name, OntologyMetadataReader.ReadDescription(text), required, ModelImportStatus.Blocked,
                    $"A different library named '{name}' already exists on branch '{_branch}'.");
        }

        return new ModelImportItem(name, LibraryKind, name, OntologyMetadataReader.ReadDescription(text), required, ModelImportStatus.New);
    }

    private ModelImportItem DomainItem(
        string name,
        IReadOnlyList<(string Path, byte[] Content)> files,
        IReadOnlyDictionary<string, IReadOnlyList<string>> libraryImports,
        IReadOnlyDictionary<string, ModelImportItem> allItems,
        List<ModelImportError> errors)
    {
        string? description = null;
        var imports = new List<string>();
        foreach (var (path, content) in files)
        {
            // Only .jsonld files add imports; errors for them are keyed by the file path, not the
            // domain name.
            if (!path.EndsWith(".jsonld", StringComparison.OrdinalIgnoreCase)) continue;
            var text = Encoding.UTF8.GetString(content);
            imports.AddRange(CarriedImports(path, text, errors));
            if (path == $"domains/{name}/ontology.jsonld")
            {
                description = OntologyMetadataReader.ReadDescription(text);
            }
        }

        // Imports gathered from several files of the domain may repeat; Closure's seen set removes
        // duplicates.
        var required = Closure(imports, libraryImports);

        // Any file under the domain folder on the source makes it Exists, and this check comes
        // before library availability, so an existing domain is never reported as Blocked.
        if (_source.List($"domains/{name}", "*", recursive: true).Count > 0)
        {
            return new ModelImportItem(name, DomainKind, name, description, required, ModelImportStatus.Exists,
                $"Domain '{name}' already exists on branch '{_branch}'.");
        }

        return MissingOrBlocked(required, allItems) is { } reason
            ? new ModelImportItem(name, DomainKind, name, description, required, ModelImportStatus.Blocked, reason)
            : new ModelImportItem(name, DomainKind, name, description, required, ModelImportStatus.New);
    }

    // Why a required library cannot be had: blocked in the archive, or neither carried nor on the
    // branch. Null when every required library is available.
    private string? MissingOrBlocked(IReadOnlyList<string> required, IReadOnlyDictionary<string, ModelImportItem> allItems)
    {
        // A library in allItems is available unless it is Blocked; one absent from the archive is
        // available only if its file exists on the source.
        foreach (var library in required)
        {
            if (allItems.TryGetValue(library, out var item))
            {
                if (item.Status == ModelImportStatus.Blocked)
                    return $"Required library '{library}' cannot be imported: {item.Reason}";
            }
            else if (!_source.Exists($"libraries/{library}.jsonld"))
            {
                return $"Required library '{library}' is neither in the archive nor on branch '{_branch}'.";
            }
        }
        return null;
    }
}
