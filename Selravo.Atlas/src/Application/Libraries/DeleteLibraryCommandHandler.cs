/*
 * Deletes a library file inside a branch worktree, but only when nothing else imports it. Handle
 * validates the name, then passes a callback to the write orchestrator, which supplies the
 * worktree path. The callback checks that the file exists, scans domains and other libraries for
 * imports of it, and then either deletes the file or returns the dependents. A blocked delete is a
 * success whose outcome has Deleted false and lists the dependents, so callers must inspect the
 * outcome and not just IsSuccess. Imports are found by parsing each .jsonld file's @context
 * entries as JSON.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries;

internal sealed class DeleteLibraryCommandHandler : ICommandHandler<DeleteLibraryCommand, DeleteOutcome>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly ILogger<DeleteLibraryCommandHandler> _logger;

    public DeleteLibraryCommandHandler(
        IAtlasWriteOrchestrator orchestrator,
        ILogger<DeleteLibraryCommandHandler> logger)
    {
        _orchestrator = orchestrator;
        _logger = logger;
    }

    /// <summary>
    /// Validation runs in a fixed order: blank names fail first, then system library names, then
    /// names with invalid file-name characters, and none of these checks touch the worktree.
    /// </summary>
    public async Task<Result<DeleteOutcome>> Handle(DeleteLibraryCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return Result.Failure<DeleteOutcome>(LibraryErrors.LibraryInvalidName);
        }

        // System libraries are built-in and read-only — refuse to delete them.
        if (SystemLibraries.IsReadOnly(request.Name))
        {
            return Result.Failure<DeleteOutcome>(LibraryErrors.LibraryReadOnly(request.Name));
        }

        // Because '/' is an invalid file-name character, a name like sub/units is rejected here,
        // so the built path names a file directly under libraries rather than a nested one.
        var invalidChars = Path.GetInvalidFileNameChars();
        if (request.Name.IndexOfAny(invalidChars) >= 0)
        {
            return Result.Failure<DeleteOutcome>(new Error(
                "Library.InvalidName",
                "Library name contains invalid characters",
                ErrorType.Validation));
        }

        // DeletedBy omitted → anonymous author
        var commitIdentity = request.DeletedBy ?? CommitIdentity.Anonymous;

        // Static precondition: refuses draft:* branches.
        var result = await _orchestrator.ExecuteInBranchRefusingDraftAsync<DeleteOutcome>(
            request.Branch,
            commitIdentity,
            $"Delete library: {request.Name}",
            worktreePath =>
            {
                // Every path is built from the worktree path the orchestrator passes in, so the
                // existence check, the scans and the delete all work on that worktree's files.
                var librariesPath = Path.Combine(worktreePath, "libraries");
                var filePath = Path.Combine(librariesPath, request.Name + ".jsonld");

                // Missing stays an error even when dependents also exist: deleting a library that
                // is not there is a caller mistake, not a blocked delete.
                if (!File.Exists(filePath))
                {
                    return Result.Failure<DeleteOutcome>(LibraryErrors.LibraryNotFound(request.Name));
                }

                // The scan runs only after the file is known to exist, and a single dependent of
                // either kind is enough to block the delete.
                var dependents = ScanLibraryDependents(worktreePath, request.Name);
                if (dependents.Count > 0)
                {
                    // Guarded early-exit: the library survives and the caller gets the
                    // inbound-reference inventory.
                    return Result.Success(new DeleteOutcome(false, dependents));
                }

                // This is reached only when both scans found nothing; the outcome then carries
                // Deleted true and an empty dependents list.
                File.Delete(filePath);
                return Result.Success(new DeleteOutcome(true, Array.Empty<DependentRef>()));
            },
            cancellationToken);

        // Failure results are returned without a log entry here; only the two success outcomes are
        // logged.
        if (result.IsSuccess && result.Value.Deleted)
        {
            _logger.LogInformation("Deleted library {Library}", request.Name);
        }
        else if (result.IsSuccess)
        {
            _logger.LogInformation("Blocked delete of library {Library}: referenced by {Count} entit(y/ies)",
                request.Name, result.Value.Dependents.Count);
        }

        return result;
    }

    // A domain imports a library through a @context string that contains the "libraries/"
    // package segment and names the library's file; a library context import is a .jsonld
    // reference resolved against the importing library's own directory.
    private static IReadOnlyList<DependentRef> ScanLibraryDependents(string worktreePath, string target)
    {
        // Domains are scanned before libraries, so domain dependents come first in the returned
        // list.
        var blockers = new List<DependentRef>();
        ScanDomainsImportingLibrary(worktreePath, target, blockers);
        ScanLibrariesImportingLibrary(worktreePath, target, blockers);
        return blockers;
    }

    private static void ScanDomainsImportingLibrary(
        string worktreePath,
        string target,
        List<DependentRef> blockers)
    {
        // A worktree with no domains directory has no domain dependents.
        var domainsPath = Path.Combine(worktreePath, "domains");
        if (!Directory.Exists(domainsPath))
        {
            return;
        }

        // Each immediate subdirectory of domains counts as one domain, and all .jsonld files
        // beneath it are read, at any depth.
        foreach (var domainDir in Directory.GetDirectories(domainsPath))
        {
            var domainName = Path.GetFileName(domainDir);
            var importsTarget = false;

            foreach (var file in Directory.GetFiles(domainDir, "*.jsonld", SearchOption.AllDirectories))
            {
                var content = File.ReadAllText(file);
                foreach (var context in ParseContextStrings(content))
                {
                    // Contexts without a libraries/ segment are skipped; this check ignores case.
                    if (!context.Contains("libraries/", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Only the file name is compared, not the full path, so
                    // ../../libraries/Units.jsonld matches target units whatever folders come
                    // before it.
                    var fileName = Path.GetFileNameWithoutExtension(context);
                    if (string.Equals(fileName, target, StringComparison.OrdinalIgnoreCase))
                    {
                        importsTarget = true;
                        // The first matching context ends the search for this domain, so a domain
                        // is listed once however many of its files import the target.
                        break;
                    }
                }

                if (importsTarget)
                {
                    break;
                }
            }

            if (importsTarget)
            {
                // A domain id is its directory name.
                blockers.Add(new DependentRef(domainName, domainName, "domain", "domain-imports-library"));
            }
        }
    }

    private static void ScanLibrariesImportingLibrary(
        string worktreePath,
        string target,
        List<DependentRef> blockers)
    {
        var librariesPath = Path.Combine(worktreePath, "libraries");
        if (!Directory.Exists(librariesPath))
        {
            return;
        }

        // The target's absolute path is what each resolved import is compared against.
        var targetFullPath = Path.GetFullPath(Path.Combine(librariesPath, target + ".jsonld"));

        foreach (var file in Directory.GetFiles(librariesPath, "*.jsonld", SearchOption.AllDirectories))
        {
            // Skipping the target's own file keeps a self-import from blocking its own deletion.
            if (string.Equals(Path.GetFullPath(file), targetFullPath, StringComparison.OrdinalIgnoreCase))
            {
                // A library's own file must never list itself.
                continue;
            }

            // Imports are resolved relative to the importing file's folder, and fall back to the
            // libraries root if that folder cannot be determined.
            var ownDir = Path.GetDirectoryName(file) ?? librariesPath;
            var content = File.ReadAllText(file);
            foreach (var context in ParseContextStrings(content))
            {
                // Contexts that do not end in .jsonld are not treated as library imports.
                if (!context.EndsWith(".jsonld", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string resolved;
                try
                {
                    resolved = Path.GetFullPath(Path.Combine(ownDir, context.Replace('\\', '/')));
                }
                catch (ArgumentException)
                {
                    // A context that GetFullPath rejects is ignored instead of failing the whole
                    // delete.
                    continue;
                }

                if (string.Equals(resolved, targetFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    var libraryName = Path.GetFileNameWithoutExtension(file);
                    blockers.Add(new DependentRef(libraryName, libraryName, "library", "library-imports-library"));
                    // Each importing library gives one entry, named by its file name without
                    // extension.
                    break;
                }
            }
        }
    }

    private static IEnumerable<string> ParseContextStrings(string content)
    {
        JsonDocument doc;
        try
        {
            // Content that is not valid JSON yields nothing, so an unparsable file never blocks a
            // delete.
            doc = JsonDocument.Parse(content);
        }
        catch (JsonException)
        {
            yield break;
        }

        // The document stays open across yields and is disposed when the caller finishes or
        // abandons the enumeration.
        using (doc)
        {
            // A missing @context, or one that is an object or a number, yields no strings.
            if (doc.RootElement.TryGetProperty("@context", out var context) &&
                context.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in context.EnumerateArray())
                {
                    if (element.ValueKind == JsonValueKind.String)
                    {
                        var value = element.GetString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            yield return value;
                        }
                    }
                }
            }
            else if (context.ValueKind == JsonValueKind.String)
            {
                var single = context.GetString();
                if (!string.IsNullOrEmpty(single))
                {
                    yield return single;
                }
            }
        }
    }
}
