/*
 * Removes a library reference from a domain's ontology.jsonld. The handler passes the write
 * orchestrator a callback that, inside the worktree path it receives, checks the domain directory
 * and ontology file. The callback then rewrites the file through RemoveLibraryImport. The
 * orchestrator's Result<bool> is reduced to a plain Result for the caller.
 */
using System.Text.Json;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Application;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;

namespace Selravo.Atlas.Application.Domains.Imports;

/// <summary>
/// Command to remove a library import from a domain ontology.
/// </summary>
public sealed record RemoveDomainImportCommand(
    string Domain,
    string Library,
    string? Branch = null,
    CommitIdentity? Author = null) : ICommand;

/// <summary>
/// Handler for <see cref="RemoveDomainImportCommand"/>.
/// </summary>
internal sealed class RemoveDomainImportCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<RemoveDomainImportCommand>
{
    private readonly IAtlasWriteOrchestrator _orchestrator = orchestrator;

    public async Task<Result> Handle(RemoveDomainImportCommand request, CancellationToken cancellationToken)
    {
        // Only the domain name is checked for blankness here. The library name goes straight into
        // the reference string.
        if (string.IsNullOrWhiteSpace(request.Domain))
            return Result.Failure(DomainErrors.DomainNotFound(request.Domain));

        // Same relative form used when adding. Library "units" gives
        // "../../libraries/units.jsonld", and only an exact match of this string is removed.
        var libraryRef = $"../../libraries/{request.Library}.jsonld";

        var author = request.Author ?? CommitIdentity.Anonymous;
        var resultTyped = await _orchestrator.ExecuteInBranchAsync<bool>(
            request.Branch,
            author,
            $"Remove library import: {request.Library} from {request.Domain}",
            worktreePath =>
            {
                // Resolve the domain container directory and the ontology file inside it
                // (domains/{domain}/ontology.jsonld).
                var domainDir = Path.Combine(worktreePath, "domains", request.Domain);
                // The containment test runs before the existence test, so names that resolve
                // outside domains/, or to domains/ itself, fail with DomainNotFound.
                if (!IsWithin(Path.Combine(worktreePath, "domains"), domainDir) ||
                    !Directory.Exists(domainDir))
                    return Result.Failure<bool>(
                        DomainErrors.DomainNotFound(request.Domain, request.Branch));

                var ontologyPath = Path.Combine(domainDir, "ontology.jsonld");
                // There is no check that the library file still exists, so a reference to a
                // deleted library can still be removed.
                if (!File.Exists(ontologyPath))
                    return Result.Failure<bool>(
                        DomainErrors.DomainNoOntology(request.Domain));

                // Parse using JsonDocument, modify, and serialize
                var jsonContent = File.ReadAllText(ontologyPath);
                var updatedJson = RemoveLibraryImport(jsonContent, libraryRef);

                // The file is rewritten even when the reference was absent, so the call succeeds
                // with only the formatting changed.
                File.WriteAllText(ontologyPath, updatedJson);

                return Result.Success(true);
            },
            cancellationToken);
        
        // The bool carries no information. Only success, or the orchestrator's error, is passed
        // on.
        return resultTyped.IsSuccess ? Result.Success() : Result.Failure(resultTyped.Error);
    }

    private static bool IsWithin(string baseDir, string path)
    {
        var fullBase = Path.GetFullPath(baseDir);
        if (!Path.EndsInDirectorySeparator(fullBase))
            fullBase += Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.Ordinal);
    }

    private static string RemoveLibraryImport(string jsonContent, string libraryRef)
    {
        using var doc = JsonDocument.Parse(jsonContent);
        var root = doc.RootElement;

        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        writer.WriteStartObject();

        foreach (var property in root.EnumerateObject())
        {
            if (property.Name == "@context")
            {
                writer.WritePropertyName("@context");
                writer.WriteStartArray();

                if (property.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in property.Value.EnumerateArray())
                    {
                        // Skip the library import to remove it
                        if (item.ValueKind == JsonValueKind.String &&
                            item.GetString() == libraryRef)
                            continue;

                        item.WriteTo(writer);
                    }
                }
                else if (property.Value.ValueKind != JsonValueKind.Null &&
                         !(property.Value.ValueKind == JsonValueKind.String &&
                           property.Value.GetString() == libraryRef))
                {
                    property.Value.WriteTo(writer);
                }

                writer.WriteEndArray();
            }
            else
            {
                property.WriteTo(writer);
            }
        }

        writer.WriteEndObject();
        // Flushing pushes the buffered output into the stream before ToArray reads it.
        writer.Flush();

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
