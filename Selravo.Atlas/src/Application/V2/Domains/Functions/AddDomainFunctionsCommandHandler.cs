using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Functions;

/// <summary>
/// Handles an add-functions batch: every function lands in one commit (all-or-nothing).
/// Delegates to <see cref="FunctionWriter"/> for each function. Validation runs inside the
/// orchestrated write before commit, so a failure leaves no commit behind.
/// </summary>
internal sealed class AddDomainFunctionsCommandHandler
    : ICommandHandler<AddDomainFunctionsCommand, IReadOnlyList<FunctionDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public AddDomainFunctionsCommandHandler(IAtlasWriteOrchestrator orchestrator) =>
        _orchestrator = orchestrator;

    public async Task<Result<IReadOnlyList<FunctionDefinition>>> Handle(
        AddDomainFunctionsCommand request,
        CancellationToken ct)
    {
        // Rejecting an empty Items list here keeps an empty batch from reaching the orchestrator
        // and producing an empty commit.
        var empty = BatchWriter.RejectEmpty(request.Items, "functions");
        if (empty is not null)
        {
            return Result.Failure<IReadOnlyList<FunctionDefinition>>(empty);
        }

        // All items are created in a single orchestrated write, so one invalid function leaves
        // none of the batch committed.
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            FunctionBatchCommitMessage.Add(request.Items),
            persistence => BatchWriter.Apply(
                request.Items,
                item => FunctionWriter.Create(persistence.Ontology, request.Domain, item)),
            ct);
    }
}
