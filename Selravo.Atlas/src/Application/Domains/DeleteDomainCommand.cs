using System.Text.Json;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains;

/// <summary>
/// The result of a domain delete attempt. <paramref name="Deleted"/> is true only
/// when the domain existed and was removed. When false, <paramref name="Dependents"/>
/// carries the domains whose <c>@context</c> imports it — the caller surfaces these as
/// <c>409 Conflict</c> so the portal can reveal the dependents (ADR-037 § 3).
/// </summary>
public sealed record DeleteOutcome(bool Deleted, IReadOnlyList<DependentRef> Dependents);

public sealed record DeleteDomainCommand(
    string DomainName,
    string? Branch = null,
    CommitIdentity? DeletedBy = null)
    : ICommand<DeleteOutcome>;

public sealed class DeleteDomainCommandHandler : ICommandHandler<DeleteDomainCommand, DeleteOutcome>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly ILogger<DeleteDomainCommandHandler> _logger;
    private readonly IWorldCache? _worldCache;

    public DeleteDomainCommandHandler(
        IAtlasWriteOrchestrator orchestrator,
        ILogger<DeleteDomainCommandHandler> logger,
        IWorldCache? worldCache = null)
    {
        _orchestrator = orchestrator;
        _logger = logger;
        _worldCache = worldCache;
    }

    public async Task<Result<DeleteOutcome>> Handle(
        DeleteDomainCommand request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.DomainName))
            return Result.Failure<DeleteOutcome>(new Error(
                "Domain.InvalidName",
                "Domain name cannot be empty",
                ErrorType.Validation));

        // Trimming catches names like " .. ", which would otherwise point at the domains root or
        // above it.
        if (request.DomainName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            request.DomainName.Trim() is "." or "..")
            return Result.Failure<DeleteOutcome>(new Error(
                "Domain.InvalidName",
                "Domain name contains invalid characters",
                ErrorType.Validation));

        var identity = request.DeletedBy ?? CommitIdentity.Anonymous;

        // Cross-domain references (ADR-037): the worktree is the whole atlas, so any
        // other domain whose @context names this one blocks the delete and is returned
        // to the caller as a 409 the portal renders. A clean delete unloads the domain's
        // compiled world — the deleted instances must stop counting toward the seat count,
        // not merely pause until the hub restarts.
        var result = await _orchestrator.ExecuteInBranchRefusingDraftAsync(
            request.Branch,
            identity,
            $"Delete domain: {request.DomainName}",
            worktreePath =>
            {
                var domainsRoot = Path.Combine(worktreePath, "domains");
                var domainPath = Path.Combine(domainsRoot, request.DomainName);
                // The not-found error here carries no branch, although the overload with a branch
                // exists.
                if (!Directory.Exists(domainPath))
                    return Result.Failure<DeleteOutcome>(
                        DomainErrors.DomainNotFound(request.DomainName));

                var dependents = ScanDomainDependents(domainsRoot, request.DomainName);
                // A blocked delete still returns Success, with Deleted false. Only a missing
                // domain or a bad name is a Failure.
                if (dependents.Count > 0)
                    return Result.Success(new DeleteOutcome(Deleted: false, Dependents: dependents));

                Directory.Delete(domainPath, recursive: true);
                return Result.Success(new DeleteOutcome(Deleted: true, Dependents: Array.Empty<DependentRef>()));
            },
            cancellationToken);

        // The cache is unloaded only after the orchestrator reports success, so a failed write
        // never evicts a world that is still on disk.
        if (result.IsSuccess && result.Value.Deleted)
        {
            UnloadWorld(request);
            _logger.LogInformation("Deleted domain {Domain}", request.DomainName);
        }
        else if (result.IsSuccess)
            _logger.LogInformation(
                "Blocked delete of domain {Domain}: referenced by {Count} domain(s)",
                request.DomainName, result.Value.Dependents.Count);

        return result;
    }

    private void UnloadWorld(DeleteDomainCommand request)
    {
        if (_worldCache is null)
            return;

        var branch = request.Branch;
        // Without a branch there is no cache key, so the world stays loaded until the next prune.
        if (string.IsNullOrEmpty(branch))
        {
            _logger.LogDebug(
                "Deleted domain {Domain} named no branch, so no compiled world was unloaded.",
                request.DomainName);
            return;
        }

        try
        {
            // A false return means nothing was cached for that branch and domain, and nothing is
            // logged.
            if (_worldCache.Invalidate(branch, request.DomainName))
                _logger.LogInformation(
                    "Unloaded the compiled world for deleted domain {Branch}/{Domain}: its instances no longer count toward the licence.",
                    branch, request.DomainName);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e,
                "Domain {Branch}/{Domain} was deleted but its compiled world could not be unloaded: {Error}. It will be pruned at the next restart.",
                branch, request.DomainName, e.Message);
        }
    }

    // Walks every other domain's ontology @context and returns the ones whose imports
    // resolve to the target domain's folder.
    private static IReadOnlyList<DependentRef> ScanDomainDependents(string domainsRoot, string target)
    {
        var dependents = new List<DependentRef>();
        if (!Directory.Exists(domainsRoot))
            return dependents;

        foreach (var domainDir in Directory.GetDirectories(domainsRoot))
        {
            var name = Path.GetFileName(domainDir);
            // The domain's own folder is skipped by a case-insensitive comparison, the same
            // comparison that ReferencesDomain uses.
            if (string.Equals(name, target, StringComparison.OrdinalIgnoreCase))
                continue;

            // Any file under this domain may import the target — the file that carries it
            // need not be the root (files may split across the domain, ADR-045), so every
            // *.jsonld beneath it is inspected.
            var referenced = false;
            // A domain counts once however many of its files import the target, and the scan stops
            // at the first hit.
            foreach (var file in Directory.GetFiles(domainDir, "*.jsonld", SearchOption.AllDirectories))
            {
                var content = File.ReadAllText(file);

                foreach (var entry in ParseContextStrings(content))
                {
                    if (ReferencesDomain(file, entry, target))
                    {
                        referenced = true;
                        break;
                    }
                }

                if (referenced)
                    break;
            }

            if (referenced)
                dependents.Add(new DependentRef(name, name, "domain", "domain-imports-domain"));
        }

        return dependents;
    }

    // A @context entry references a domain when it resolves (relative to the importing
    // file) to a path under domains/{target}/. String entries that resolve to a library
    // folder instead are not domain dependents and are skipped here.
    private static bool ReferencesDomain(string fromFile, string entry, string target)
    {
        // Bare prefix entries (no path separators) describe CURIE prefixes, not imports.
        if (!entry.Contains('/') && !entry.Contains('\\'))
            return false;

        var sourceDir = Path.GetDirectoryName(fromFile) ?? string.Empty;
        string resolved;
        try
        {
            // Relative entries resolve against the importing file's folder. From
            // domains/a/ontology.jsonld, "../b/x.jsonld" resolves to domains/b/x.jsonld and
            // matches target "b".
            resolved = Path.GetFullPath(Path.Combine(sourceDir, entry.Replace('\\', '/')));
        }
        catch (ArgumentException)
        {
            // A path that cannot be resolved is treated as no reference, so it does not block the
            // delete.
            return false;
        }

        // The resolved path runs through the domain's folder iff there is a path
        // segment pair "domains" → target somewhere in it.
        var normalised = resolved.Replace('\\', '/');
        var parts = normalised.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Any "domains" segment in the path counts, including one above the worktree root.
        for (var i = 0; i + 1 < parts.Length; i++)
        {
            if (string.Equals(parts[i], "domains", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(parts[i + 1], target, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    // Pull every string entry from the document's @context when it is an array
    // (a list of imports plus prefix objects), or the @context itself when it is one string.
    // Tolerant: malformed documents are skipped, not surfaced as a scan failure.
    private static IEnumerable<string> ParseContextStrings(string content)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(content); }
        catch (JsonException) { yield break; }

        using (doc)
        {
            // A @context that is an object yields nothing, so such a file never blocks a delete.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("@context", out var context))
                yield break;

            if (context.ValueKind == JsonValueKind.String)
            {
                var single = context.GetString();
                if (!string.IsNullOrEmpty(single))
                    yield return single!;
                yield break;
            }

            if (context.ValueKind != JsonValueKind.Array)
                yield break;

            foreach (var element in context.EnumerateArray())
            {
                // Prefix objects inside the array are ignored, and only string imports are
                // returned.
                if (element.ValueKind == JsonValueKind.String)
                {
                    var s = element.GetString();
                    if (!string.IsNullOrEmpty(s))
                        yield return s!;
                }
            }
        }
    }
}
