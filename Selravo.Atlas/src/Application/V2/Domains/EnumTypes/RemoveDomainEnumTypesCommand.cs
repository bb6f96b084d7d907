/*
 * Removes enum types from a domain by name as one orchestrated write. The handler rejects the name
 * list early. It then passes the orchestrator a commit message built from all names and a mutation
 * in which BatchWriter.Apply calls EnumTypeWriter.Remove for each name against the supplied
 * ontology.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
namespace Selravo.Atlas.Application.V2.Domains.EnumTypes;

/// <summary>
/// Names lists the enum types to delete, and the command's result type is a list of strings.
/// </summary>
public record RemoveDomainEnumTypesCommand(
    string Domain,
    string? Branch,
    CommitIdentity Author,
    IReadOnlyList<string> Names)
    : ICommand<IReadOnlyList<string>>;

internal sealed class RemoveDomainEnumTypesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<RemoveDomainEnumTypesCommand, IReadOnlyList<string>>
{
    public async Task<Result<IReadOnlyList<string>>> Handle(
        RemoveDomainEnumTypesCommand request,
        CancellationToken ct)
    {
        // Pre-flight validation for required non-empty names list
        if (BatchWriter.RejectEmpty(request.Names, "enum type names") is { } rejected)
        {
            // Returning here skips building the commit message and starting the write.
            return Result.Failure<IReadOnlyList<string>>(rejected);
        }

        // Execute domain write using the generic batch methodology
        return await orchestrator.ExecuteDomainWriteAsync(
            domain: request.Domain,
            branch: request.Branch,
            author: request.Author,
            commitMessage: EnumTypeBatchCommitMessage.Remove(request.Names),
            mutate: persistence => BatchWriter.Apply(
                request.Names,
                name => EnumTypeWriter.Remove(persistence.Ontology, request.Domain, name)),
            ct: ct);
    }
}
