/*
 * Creates a new library file on a branch. The handler checks the name, then either uses the
 * caller's content or generates a JSON-LD ontology document. It writes the file inside the
 * worktree that the orchestrator's branch execution hands it, under a commit message naming the
 * library. The file name comes from the resolver's path for the name, and the write fails if that
 * file already exists in the worktree's libraries folder.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;

namespace Selravo.Atlas.Application.Libraries;

public sealed record CreateLibraryCommand(
    string Name,
    string[] Dependencies,
    string? Content = null,
    string? Description = null,
    string? Branch = null,
    CommitIdentity? CreatedBy = null) : ICommand<LibraryCreatedResult>;

public sealed record LibraryCreatedResult(string Name, string Path);

internal sealed class CreateLibraryCommandHandler(
    ILibraryResolver resolver,
    IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<CreateLibraryCommand, LibraryCreatedResult>
{
    // Every generated library imports the core library first.
    private const string AtlasCore = "atlas-core";

    public async Task<Result<LibraryCreatedResult>> Handle(CreateLibraryCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            return Result.Failure<LibraryCreatedResult>(LibraryErrors.LibraryInvalidName);
        if (SystemLibraries.IsReadOnly(request.Name))
            return Result.Failure<LibraryCreatedResult>(LibraryErrors.LibraryReadOnly(request.Name));

        // Only lowercasing and spaces are handled, so "My Lib" becomes "my-lib". This value is
        // both the JSON-LD prefix and part of the ontology URN.
        var prefix = request.Name.ToLower(CultureInfo.InvariantCulture).Replace(' ', '-');
        // Whitespace-only content counts as absent and triggers generation, and a null dependency
        // list is treated as empty.
        var content = !string.IsNullOrWhiteSpace(request.Content)
            ? request.Content!
            : CreateLibraryContent(prefix, request.Name, request.Dependencies ?? [], request.Description);
        // Only the file name is kept from the resolver's path. The directory is replaced by the
        // worktree's libraries folder below.
        var libraryFileName = Path.GetFileName(resolver.GetLibraryPath(request.Name));

        return await orchestrator.ExecuteInBranchAsync(request.Branch, request.CreatedBy ?? CommitIdentity.Anonymous, $"Create library: {request.Name}", worktreePath =>
        {
            var librariesDir = Path.Combine(worktreePath, "libraries");
            var fullPath = Path.Combine(librariesDir, libraryFileName);
            // The check runs inside the callback so it sees the branch's worktree, not the
            // caller's working copy.
            if (File.Exists(fullPath))
                return Result.Failure<LibraryCreatedResult>(LibraryErrors.LibraryAlreadyExists(request.Name, request.Branch));

            Directory.CreateDirectory(librariesDir);
            File.WriteAllText(fullPath, content);
            // The returned path is the resolver's path, not the worktree path that was written.
            return Result.Success(new LibraryCreatedResult(request.Name, resolver.GetLibraryPath(request.Name)));
        }, cancellationToken);
    }

    private static string CreateLibraryContent(string prefix, string label, string[] dependencies, string? description)
    {
        var context = new List<object>();
        var imported = new HashSet<string>(StringComparer.Ordinal);
        // A case-insensitive ".jsonld" suffix is stripped before an ordinal dedupe, so "geo" and
        // "geo.JSONLD" count as one import. "Geo" and "geo" stay distinct.
        void AddImport(string library)
        {
            var stem = library.EndsWith(".jsonld", StringComparison.OrdinalIgnoreCase)
                ? library[..^".jsonld".Length]
                : library;
            if (imported.Add(stem)) context.Add($"{stem}.jsonld");
        }

        // Because the core library is added first, it always leads the context, and a dependency
        // naming it again is dropped as a duplicate.
        AddImport(AtlasCore);
        foreach (var library in dependencies) AddImport(library);
        // The last context entry maps the prefix to its namespace, for example "my-lib" to
        // "urn:atlas:ontology:my-lib:".
        context.Add(new Dictionary<string, string> { [prefix] = $"urn:atlas:ontology:{prefix}:" });

        var ontology = new Dictionary<string, object?>
        {
            ["@id"] = $"urn:atlas:ontology:{prefix}",
            ["@type"] = "owl:Ontology",
            ["rdfs:label"] = $"{label} Library"
        };
        // The description is trimmed, and the comment is left out entirely when it is blank.
        if (!string.IsNullOrWhiteSpace(description))
            ontology["rdfs:comment"] = description.Trim();

        var document = new Dictionary<string, object?>
        {
            ["@context"] = context,
            ["@graph"] = new[] { ontology }
        };

        return JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
    }
}
