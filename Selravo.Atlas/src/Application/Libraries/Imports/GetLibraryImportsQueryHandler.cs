/*
 * Reads a library's imports at a resolved commit and holds the JSON helpers that read and rewrite
 * the import list in a library document's @context. The query handler resolves a commit for the
 * branch, opens a content source at that commit and parses the library file from it. The write
 * handlers use FileRef, Contains, Insert and FindImportPath against files in a worktree. Insert
 * and Remove both go through RewriteContext, which splits @context into string references and
 * other entries and lets a callback write the new array.
 */
namespace Selravo.Atlas.Application.Libraries.Imports;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

using Selravo.Atlas.Infrastructure.Compilation;

internal sealed class GetLibraryImportsQueryHandler(
    IAtlasWriteOrchestrator orchestrator,
    IContentSourceFactory contentSourceFactory,
    AtlasPersistenceOptions options)
    : IQueryHandler<GetLibraryImportsQuery, IReadOnlyList<string>> {

    public async Task<Result<IReadOnlyList<string>>> Handle(GetLibraryImportsQuery request, CancellationToken cancellationToken) {
        // The root falls back from DomainsRootPath to OntologyPath, then to the process working
        // directory.
        var rootPath = options.DomainsRootPath ?? options.OntologyPath ?? Environment.CurrentDirectory;

        string? sha;
        try {
            // A GitException and a null commit are both reported as LibraryNotFound for the
            // requested library.
            sha = await orchestrator.ResolveReadShaAsync(request.Branch, cancellationToken);
        } catch (GitException) {
            return Result.Failure<IReadOnlyList<string>>(LibraryErrors.LibraryNotFound(request.Library));
        }

        if (sha is null) {
            return Result.Failure<IReadOnlyList<string>>(LibraryErrors.LibraryNotFound(request.Library));
        }

        // The source is disposed in the finally block, on every path after it opens, but only if
        // it implements IDisposable.
        var source = contentSourceFactory.OpenAtSha(rootPath, sha);
        try {
            // Paths in the content source are relative to the root, so the file is read from the
            // libraries folder with a .jsonld suffix.
            var fileRef = $"libraries/{LibraryContextImports.FileRef(request.Library)}";
            if (!source.TryReadText(fileRef, out var libraryJson) || libraryJson is null) {
                return Result.Failure<IReadOnlyList<string>>(LibraryErrors.LibraryNotFound(request.Library));
            }

            // The library's own name is dropped from the result, compared without regard to case.
            var imports = LibraryContextImports.Read(libraryJson)
                .Where(name => !string.Equals(name, request.Library, StringComparison.OrdinalIgnoreCase))
                .ToList();

            return Result.Success<IReadOnlyList<string>>(imports);
        } finally {
            (source as IDisposable)?.Dispose();
        }
    }
}

/// <summary>
/// Library names map to files through FileRef, and every name comparison here ignores case.
/// </summary>
internal static class LibraryContextImports {

    public static string FileRef(string library) => $"{library}.jsonld";

    public static IReadOnlyList<string> Read(string libraryJson) => DomainOntologyImports.ParseLibraryRefs(libraryJson);

    /// <summary>
    /// Matches against the names that ParseLibraryRefs yields. Insert itself adds the reference
    /// even when it is already present, so callers check with this first.
    /// </summary>
    public static bool Contains(string libraryJson, string import) {
        return Read(libraryJson).Any(name => string.Equals(name, import, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Add <paramref name="import"/> to the document's <c>@context</c> array, preserving
    /// every other member; existing imports lead.
    /// </summary>
    public static string Insert(string libraryJson, string import) {
        // The new array holds the existing string references, then the new reference, then the
        // non-string entries. For example, ["a.jsonld", {…}] with import b becomes ["a.jsonld",
        // "b.jsonld", {…}].
        return RewriteContext(libraryJson, (existingStrings, existingObjects, writer) => {
            foreach (var name in existingStrings) {
                writer.WriteStringValue(name);
            }

            writer.WriteStringValue(FileRef(import));

            foreach (var entry in existingObjects) {
                entry.WriteTo(writer);
            }
        });
    }

    /// <summary>
    /// Remove the import of <paramref name="import"/> from the document's
    /// <c>@context</c> array, preserving every other member.
    /// </summary>
    public static string Remove(string libraryJson, string import) {
        return RewriteContext(libraryJson, (existingStrings, existingObjects, writer) => {
            foreach (var entry in existingStrings) {
                // Entries are compared by file name without extension, so for import "core" both
                // "core.jsonld" and "Core.jsonld" are removed.
                if (!string.Equals(System.IO.Path.GetFileNameWithoutExtension(entry), import, StringComparison.OrdinalIgnoreCase)) {
                    writer.WriteStringValue(entry);
                }
            }

            foreach (var entry in existingObjects) {
                entry.WriteTo(writer);
            }
        });
    }

    /// <summary>
    /// The import path from <paramref name="start"/> to <paramref name="target"/> through
    /// the libraries directory, or null when no such path exists.
    /// </summary>
    public static IReadOnlyList<string>? FindImportPath(string librariesDir, string start, string target) {
        // This is a depth-first search. The visited set stops any library from being walked twice,
        // so cycles elsewhere cannot loop forever. The path list holds the current chain and is
        // popped on backtrack, so a success returns exactly start through target.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var path = new List<string>();

        bool Walk(string current) {
            if (!visited.Add(current)) {
                return false;
            }

            path.Add(current);

            if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            var fileRef = System.IO.Path.Combine(librariesDir, FileRef(current));
            // A library whose file is missing, or resolves outside librariesDir, is treated as
            // having no imports, and the walk goes no further from it.
            if (IsInside(librariesDir, fileRef) && System.IO.File.Exists(fileRef)) {
                foreach (var next in Read(System.IO.File.ReadAllText(fileRef))) {
                    if (Walk(next)) {
                        return true;
                    }
                }
            }

            path.RemoveAt(path.Count - 1);

            return false;
        }

        return Walk(start) ? path : null;
    }

    private static bool IsInside(string directory, string path) {
        var baseDir = System.IO.Path.GetFullPath(directory);
        var fullPath = System.IO.Path.GetFullPath(path);
        var prefix = System.IO.Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + System.IO.Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Count references from <paramref name="libraryJson"/>'s <c>@graph</c> to the import
    /// prefix.
    /// </summary>
    public static int CountReferences(string libraryJson, string import) {
        using var document = System.Text.Json.JsonDocument.Parse(libraryJson);
        // A document without @graph has no references and gives 0.
        if (!document.RootElement.TryGetProperty("@graph", out var graph)) {
            return 0;
        }

        var body = graph.GetRawText();
        // Matches whole quoted values of the form "import:Term", where the term has no quotes or
        // whitespace; the second pattern catches the urn:atlas:ontology:import: form. For import
        // core, "core:Person" and "urn:atlas:ontology:core:Person" each count once. Matching is
        // case-sensitive.
        var regex = new System.Text.RegularExpressions.Regex($"\"{System.Text.RegularExpressions.Regex.Escape(import)}:[^\"\\s]+\"", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        var atlasRegex = new System.Text.RegularExpressions.Regex($"\"{System.Text.RegularExpressions.Regex.Escape($"urn:atlas:ontology:{import}")}:[^\"\\s]+\"", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return regex.Matches(body).Count + atlasRegex.Matches(body).Count;
    }

    /// <summary>
    /// Parse the <c>@context</c> array into its string (import reference) and non-string
    /// (context object) entries.
    /// </summary>
    private static (List<string> Strings, List<System.Text.Json.JsonElement> Objects) Split(System.Text.Json.JsonElement context) {
        var strings = new List<string>();
        var objects = new List<System.Text.Json.JsonElement>();

        // A bare string @context becomes a single reference. Any other non-array value is kept
        // whole among the objects, so a rewrite does not drop it.
        switch (context.ValueKind) {
            case System.Text.Json.JsonValueKind.Array:
                foreach (var entry in context.EnumerateArray()) {
                    if (entry.ValueKind == System.Text.Json.JsonValueKind.String) {
                        strings.Add(entry.GetString()!);
                    } else {
                        objects.Add(entry);
                    }
                }
                break;
            case System.Text.Json.JsonValueKind.String:
                strings.Add(context.GetString()!);
                break;
            default:
                objects.Add(context); // unexpected shape — preserved as-is
                break;
        }

        return (strings, objects);
    }

    private static string RewriteContext(
        string libraryJson,
        Action<List<string>, List<System.Text.Json.JsonElement>, System.Text.Json.Utf8JsonWriter> writeContextArray) {
        using var document = System.Text.Json.JsonDocument.Parse(libraryJson);
        var root = document.RootElement;

        using var stream = new System.IO.MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = true })) {
            writer.WriteStartObject();

            var wrote = false;
            // Properties are copied in their original order and @context is rewritten in place, so
            // only @context and the indentation change.
            foreach (var property in root.EnumerateObject()) {
                if (property.Name != "@context") {
                    property.WriteTo(writer);
                    continue;
                }

                wrote = true;
                var (strings, objects) = Split(property.Value);
                writer.WritePropertyName("@context");
                writer.WriteStartArray();
                writeContextArray(strings, objects, writer);
                writer.WriteEndArray();
            }

            // When the source has no @context, one is appended after the other properties from
            // empty lists, so Insert yields an array holding only the new reference.
            if (!wrote) {
                writer.WritePropertyName("@context");
                writer.WriteStartArray();
                writeContextArray([], [], writer);
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        // The writer's using block has already flushed and closed it before the stream is read, so
        // the indented UTF-8 text is complete.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
