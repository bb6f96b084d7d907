/*
 * Applies a list of data type updates to a domain branch through one orchestrated write. After an
 * empty item list is rejected, the orchestrator gets the author, a commit message built from all
 * the items, and a delegate. That delegate gives BatchWriter.Apply a callback which passes each
 * item's Name and Update to DataTypeWriter.Update against the ontology.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2.Domains.DataTypes;

/// <summary>
/// Update many data types in the domain's ontology in ONE transaction — one commit.
/// Returns post-update views, result[i] ↔ Items[i].
/// </summary>
public record UpdateDomainDataTypesCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<DataTypeUpdateItem> Items) : ICommand<IReadOnlyList<CompoundPropertyType>>;

internal sealed class UpdateDomainDataTypesCommandHandler : ICommandHandler<UpdateDomainDataTypesCommand, IReadOnlyList<CompoundPropertyType>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    public UpdateDomainDataTypesCommandHandler(IAtlasWriteOrchestrator orchestrator) => _orchestrator = orchestrator;

    public async Task<Result<IReadOnlyList<CompoundPropertyType>>> Handle(UpdateDomainDataTypesCommand request, CancellationToken ct)
    {
        // A non-null error means there are no items. It returns before the orchestrator is
        // invoked, so no write or commit is attempted.
        var empty = BatchWriter.RejectEmpty(request.Items, "data types");
        if (empty is not null) return Result.Failure<IReadOnlyList<CompoundPropertyType>>(empty);

        // Every item is written against the same request.Domain, so one batch cannot span several
        // domains.
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain, request.Branch, request.Author,
            DataTypeBatchCommitMessage.Update(request.Items),
            persistence => BatchWriter.Apply(request.Items,
                item => DataTypeWriter.Update(persistence.Ontology, request.Domain, item.Name, item.Update)),
            ct);
    }
}
