/*
 * Changes or clears a domain's description by editing its ontology.jsonld inside a worktree
 * supplied by the write orchestrator. The handler normalises the description and picks a message
 * first. It then hands the orchestrator a callback that locates the domain under the worktree's
 * domains folder, checks it, rewrites the file and builds the result. Whatever result comes back
 * from the orchestrator is returned unchanged.
 */
using System;
using System.IO;
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains;

/// <summary>
/// Update the human description of an existing domain. Passing an empty
/// (or null) description removes the description from the ontology.
/// Executes in a branch worktree through the write orchestrator.
/// </summary>
public sealed record UpdateDomainCommand(
    string DomainName,
    string? Description,
    string? Branch = null,
    CommitIdentity? UpdatedBy = null) : ICommand<DomainUpdateResult>;

/// <summary>Outcome of a successful <see cref="UpdateDomainCommand"/>.</summary>
public sealed record DomainUpdateResult(string Domain, string? Description);

internal sealed class UpdateDomainCommandHandler
    : ICommandHandler<UpdateDomainCommand, DomainUpdateResult>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public UpdateDomainCommandHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public async Task<Result<DomainUpdateResult>> Handle(
        UpdateDomainCommand request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.DomainName))
            return Result.Failure<DomainUpdateResult>(DomainErrors.DomainNotFound(request.DomainName));

        // Blank or whitespace-only text becomes null, which selects the clear path and its
        // message. Other text is trimmed, so "  Sales data " is stored as "Sales data".
        var description = string.IsNullOrWhiteSpace(request.Description)
            ? null
            : request.Description.Trim();
        var actor = request.UpdatedBy ?? CommitIdentity.Anonymous;
        var message = description is null
            ? $"Clear description: {request.DomainName}"
            : $"Update description: {request.DomainName}";

        var result = await _orchestrator.ExecuteInBranchAsync(
            request.Branch,
            actor,
            message,
            worktreePath =>
            {
                var domainsRoot = Path.GetFullPath(Path.Combine(worktreePath, "domains"));
                var domainPath = Path.GetFullPath(Path.Combine(domainsRoot, request.DomainName));
                // GetFullPath collapses segments such as "..", and the trailing separator stops a
                // sibling folder like domainsOld from matching. With worktree /w, the name
                // ../secrets resolves to /w/secrets and the name . resolves to /w/domains. Both
                // fail the prefix test and return DomainNotFound.
                var rootPrefix = Path.EndsInDirectorySeparator(domainsRoot)
                    ? domainsRoot
                    : domainsRoot + Path.DirectorySeparatorChar;
                if (!domainPath.StartsWith(rootPrefix, StringComparison.Ordinal)
                    || !Directory.Exists(domainPath))
                    return Result.Failure<DomainUpdateResult>(
                        DomainErrors.DomainNotFound(request.DomainName, request.Branch));

                var ontologyPath = Path.Combine(domainPath, "ontology.jsonld");
                if (!File.Exists(ontologyPath))
                    return Result.Failure<DomainUpdateResult>(
                        DomainErrors.DomainNoOntology(request.DomainName));

                var original = File.ReadAllText(ontologyPath);
                var updated = OntologyMetadataWriter.WithDescription(original, description);
                // A null from the writer is reported as a missing ontology, the same error as an
                // absent file, and the file is left unwritten.
                if (updated is null)
                    return Result.Failure<DomainUpdateResult>(
                        DomainErrors.DomainNoOntology(request.DomainName));

                File.WriteAllText(ontologyPath, updated);
                return Result.Success(new DomainUpdateResult(request.DomainName, description));
            },
            cancellationToken);

        return result;
    }
}
