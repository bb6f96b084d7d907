/*
 * Removes a batch of functions by name from a domain branch in one orchestrated write, with a
 * commit message built from the names. The result is a list of strings.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Atlas.Infrastructure;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Functions;

internal sealed class RemoveDomainFunctionsCommandHandler(
    IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<RemoveDomainFunctionsCommand, IReadOnlyList<string>>
{
    public async Task<Result<IReadOnlyList<string>>> Handle(
        RemoveDomainFunctionsCommand request,
        CancellationToken ct)
    {
        // Reject the empty batch before entering the domain write.
        if (BatchWriter.RejectEmpty(request.Names, "function names") is { } rejection)
        {
            return Result.Failure<IReadOnlyList<string>>(rejection);
        }

        // Unlike the update path, each removal receives both the ontology and the instance maps,
        // so FunctionWriter.Remove can reach instance mapping data alongside the ontology.
        return await orchestrator.ExecuteDomainWriteAsync(
            request.Domain, request.Branch, request.Author,
            commitMessage: FunctionBatchCommitMessage.Remove(request.Names),
            mutate: persistence => BatchWriter.Apply(
                request.Names,
                name => FunctionWriter.Remove(persistence.Ontology, persistence.InstanceMaps, request.Domain, name)),
            ct);
    }
}
