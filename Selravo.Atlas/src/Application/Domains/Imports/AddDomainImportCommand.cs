/*
 * Adds a library reference to a domain's ontology.jsonld. The handler checks that both names are
 * non-blank, then passes the write orchestrator the branch, the author and a message, plus a
 * callback that receives a worktree path. Inside that path the callback confirms that the domain
 * directory, the library file and the ontology file exist. It rejects a reference that is already
 * present, then rewrites the ontology through InsertLibraryImport. Each failure returns a Result
 * error, and success echoes the domain and library names.
 */
using System.Text.Json;
using Selravo.Atlas.Application;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains.Imports;

/// <summary>
/// Command to add a library import to a domain ontology.
/// </summary>
public sealed record AddDomainImportCommand(
    string Domain,
    string Library,
    string? Branch = null,
    CommitIdentity? Author = null) : ICommand<DomainImportResult>;

/// <summary>
/// Represents the result of adding a domain import.
/// </summary>
public sealed record DomainImportResult(string Domain, string Library);

/// <summary>
/// Handler for <see cref="AddDomainImportCommand"/>.
/// </summary>
internal sealed class AddDomainImportCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<AddDomainImportCommand, DomainImportResult>
{
    private readonly IAtlasWriteOrchestrator _orchestrator = orchestrator;

    public async Task<Result<DomainImportResult>> Handle(AddDomainImportCommand request, CancellationToken cancellationToken)
    {
        // Blank names are rejected before any worktree work starts, and they are reported with the
        // same not-found errors used for missing directories.
        if (string.IsNullOrWhiteSpace(request.Domain))
            return Result.Failure<DomainImportResult>(DomainErrors.DomainNotFound(request.Domain));

        if (string.IsNullOrWhiteSpace(request.Library))
            return Result.Failure<DomainImportResult>(DomainErrors.LibraryNotFound(request.Library));

        // The reference is relative to domains/{domain}/ontology.jsonld: two levels up lands at
        // the worktree root. Library "units" gives "../../libraries/units.jsonld", which is the
        // exact string compared and written below.
        var libraryRef = $"../../libraries/{request.Library}.jsonld";

        // A request without an author falls back to CommitIdentity.Anonymous, so the orchestrator
        // always receives an identity.
        var author = request.Author ?? CommitIdentity.Anonymous;
        return await _orchestrator.ExecuteInBranchAsync(
            request.Branch,
            author,
            $"Import library: {request.Library} into {request.Domain}",
            worktreePath =>
            {
                // Resolve the domain container directory and the ontology file inside it
                // (domains/{domain}/ontology.jsonld).
                var domainDir = Path.Combine(worktreePath, "domains", request.Domain);
                // The containment test runs before the existence test, so a domain name such as
                // "../x" or "." is refused even if the resolved directory exists. Both cases give
                // DomainNotFound.
                if (!IsWithin(Path.Combine(worktreePath, "domains"), domainDir) ||
                    !Directory.Exists(domainDir))
                    return Result.Failure<DomainImportResult>(
                        DomainErrors.DomainNotFound(request.Domain, request.Branch));

                var importedLibraryPath = Path.Combine(
                    worktreePath, "libraries", $"{request.Library}.jsonld");
                // The library name may contain subfolders as long as the full path stays under
                // libraries/, for example "sub/x" maps to libraries/sub/x.jsonld.
                if (!IsWithin(Path.Combine(worktreePath, "libraries"), importedLibraryPath) ||
                    !File.Exists(importedLibraryPath))
                    return Result.Failure<DomainImportResult>(
                        DomainErrors.LibraryNotFound(request.Library, request.Branch));

                var ontologyPath = Path.Combine(domainDir, "ontology.jsonld");
                // A domain directory without an ontology file gets its own error, separate from a
                // missing domain.
                if (!File.Exists(ontologyPath))
                    return Result.Failure<DomainImportResult>(
                        DomainErrors.DomainNoOntology(request.Domain));

                // Parse using JsonDocument, modify, and serialize
                var jsonContent = File.ReadAllText(ontologyPath);
                using var doc = JsonDocument.Parse(jsonContent);
                var root = doc.RootElement;

                // Check if @context exists and contains the library import
                if (root.TryGetProperty("@context", out var contextElement) &&
                    contextElement.ValueKind == JsonValueKind.Array)
                {
                    // Only string entries of an array-valued @context count as duplicates. The
                    // comparison is an exact ordinal match against libraryRef.
                    foreach (var item in contextElement.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String &&
                            item.GetString() == libraryRef)
                        {
                            return Result.Failure<DomainImportResult>(
                                DomainErrors.ImportAlreadyExists(request.Library));
                        }
                    }
                }

                // Insert the library import into the ontology JSON-LD structure
                var updatedJson = InsertLibraryImport(jsonContent, libraryRef);

                // The whole file is replaced with the re-serialized, indented JSON. Any original
                // formatting of the ontology is not kept.
                File.WriteAllText(ontologyPath, updatedJson);

                return Result.Success(new DomainImportResult(request.Domain, request.Library));
            },
            cancellationToken);
    }

    /// <summary>
    /// Resolves both paths to absolute form and does an ordinal prefix test. A separator is
    /// appended to the base so that "/w/domains2" does not match "/w/domains", and an exact match
    /// with the base itself ("/w/domains") fails.
    /// </summary>
    private static bool IsWithin(string baseDir, string path)
    {
        var fullBase = Path.GetFullPath(baseDir);
        if (!Path.EndsInDirectorySeparator(fullBase))
            fullBase += Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.Ordinal);
    }

    private static string InsertLibraryImport(string jsonContent, string libraryRef)
    {
        using var doc = JsonDocument.Parse(jsonContent);
        var root = doc.RootElement;

        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        writer.WriteStartObject();

        var contextWritten = false;
        foreach (var property in root.EnumerateObject())
        {
            if (property.Name == "@context")
            {
                contextWritten = true;
                writer.WritePropertyName("@context");
                writer.WriteStartArray();

                // Collect existing context items
                var existingItems = new List<string>();
                // Collects every non-string entry, such as objects, numbers or booleans, so it can
                // be written after the new reference.
                var existingItemsWithComments = new List<JsonElement>();

                if (property.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in property.Value.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String)
                        {
                            existingItems.Add(item.GetString()!);
                        }
                        else
                        {
                            existingItemsWithComments.Add(item);
                        }
                    }
                }
                else if (property.Value.ValueKind == JsonValueKind.String)
                {
                    existingItems.Add(property.Value.GetString()!);
                }
                else if (property.Value.ValueKind != JsonValueKind.Null)
                {
                    // A non-array, non-string, non-null @context (for example a single inline
                    // object) is kept as one array element after the new reference.
                    existingItemsWithComments.Add(property.Value);
                }

                // Write existing items (preserving order)
                foreach (var item in existingItems)
                {
                    writer.WriteStringValue(item);
                }

                // Insert the new library import at the end
                writer.WriteStringValue(libraryRef);

                // Write any non-string items (like inline contexts)
                foreach (var item in existingItemsWithComments)
                {
                    item.WriteTo(writer);
                }

                writer.WriteEndArray();
            }
            else
            {
                property.WriteTo(writer);
            }
        }

        // When the ontology has no @context, one holding only the new reference is appended as the
        // last property.
        if (!contextWritten)
        {
            writer.WritePropertyName("@context");
            writer.WriteStartArray();
            writer.WriteStringValue(libraryRef);
            writer.WriteEndArray();
        }

        writer.WriteEndObject();
        // Flushing pushes the writer's buffered bytes into the stream. Without it, ToArray could
        // return truncated JSON.
        writer.Flush();

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
