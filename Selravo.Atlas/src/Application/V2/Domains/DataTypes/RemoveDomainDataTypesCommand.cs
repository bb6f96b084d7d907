/*
 * Removes a list of named data types from a domain branch through one orchestrated write. The
 * handler rejects an empty name list first. It then passes the orchestrator the author, a commit
 * message built from all the names, and a delegate giving BatchWriter.Apply a callback that
 * removes one name through DataTypeWriter.Remove. The returned strings are whatever Apply yields.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;

namespace Selravo.Atlas.Application.V2.Domains.DataTypes;

/// <summary>
/// Remove many data types from the domain's ontology in ONE transaction — one commit.
/// </summary>
public record RemoveDomainDataTypesCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<string> Names) : ICommand<IReadOnlyList<string>>;

internal sealed class RemoveDomainDataTypesCommandHandler : ICommandHandler<RemoveDomainDataTypesCommand, IReadOnlyList<string>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    public RemoveDomainDataTypesCommandHandler(IAtlasWriteOrchestrator orchestrator) => _orchestrator = orchestrator;

    public async Task<Result<IReadOnlyList<string>>> Handle(RemoveDomainDataTypesCommand request, CancellationToken ct)
    {
        // RejectEmpty yields an error for an empty list and null otherwise. The early return
        // happens before the orchestrator is called, so no write is started.
        var empty = BatchWriter.RejectEmpty(request.Names, "data type names");
        if (empty is not null) return Result.Failure<IReadOnlyList<string>>(empty);

        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain, request.Branch, request.Author,
            DataTypeBatchCommitMessage.Remove(request.Names),
            persistence => BatchWriter.Apply(request.Names,
                name => DataTypeWriter.Remove(persistence.Ontology, request.Domain, name)),
            ct);
    }
}
