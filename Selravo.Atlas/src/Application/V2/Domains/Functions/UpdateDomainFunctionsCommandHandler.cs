/*
 * Applies a batch of function updates to a domain branch in one orchestrated write, rejecting an
 * empty batch before the orchestrator is reached.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Functions;

internal sealed class UpdateDomainFunctionsCommandHandler(
    IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<UpdateDomainFunctionsCommand, IReadOnlyList<FunctionDefinition>>
{
    public async Task<Result<IReadOnlyList<FunctionDefinition>>> Handle(UpdateDomainFunctionsCommand request, CancellationToken ct)
    {
        // Reject the empty batch before entering the domain write.
        if (BatchWriter.RejectEmpty(request.Items, "functions") is { } rejection)
        {
            return Result.Failure<IReadOnlyList<FunctionDefinition>>(rejection);
        }

        // The commit message is built from the whole item list when this call is made, before the
        // mutate lambda runs. Each item is then split into its Name and Update payload, and only
        // the ontology is passed to FunctionWriter.Update.
        return await orchestrator.ExecuteDomainWriteAsync(
            request.Domain, request.Branch, request.Author,
            commitMessage: FunctionBatchCommitMessage.Update(request.Items),
            mutate: persistence => BatchWriter.Apply(
                request.Items,
                item => FunctionWriter.Update(persistence.Ontology, request.Domain, item.Name, item.Update)),
            ct);
    }
}
