/*
 * Handles batch updates and batch removals of functions in a library on a branch. Both handlers
 * follow the same sequence. BatchWriter.RejectEmpty screens the list and returns a failure before
 * any write; then the orchestrator runs one library write whose commit message comes from
 * FunctionBatchCommitMessage, with BatchWriter.Apply passing each entry to FunctionWriter. Updates
 * work only against the Ontology, while removals also pass the InstanceMaps store.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Functions;

/// <summary>
///   Updates every supplied function in a single library write; an empty batch is rejected.
/// </summary>
public record UpdateLibraryFunctionsCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<FunctionUpdateItem> Items) : ICommand<IReadOnlyList<FunctionDefinition>>;

internal sealed class UpdateLibraryFunctionsCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<UpdateLibraryFunctionsCommand, IReadOnlyList<FunctionDefinition>>
{
    public async Task<Result<IReadOnlyList<FunctionDefinition>>> Handle(
        UpdateLibraryFunctionsCommand request,
        CancellationToken ct)
    {
        // The label is handed to RejectEmpty with the items; on an empty list the failure is
        // returned here, and ExecuteLibraryWriteAsync is never called.
        var reject = BatchWriter.RejectEmpty(request.Items, "functions");
        if (reject is not null)
        {
            return Result.Failure<IReadOnlyList<FunctionDefinition>>(reject);
        }

        return await orchestrator.ExecuteLibraryWriteAsync<IReadOnlyList<FunctionDefinition>>(
            request.Library,
            request.Branch,
            request.Author,
            FunctionBatchCommitMessage.Update(request.Items),
            persistence => BatchWriter.Apply(
                request.Items,
                item => FunctionWriter.Update(persistence.Ontology, request.Library, item.Name, item.Update)),
            ct);
    }
}

/// <summary>
///   Removes every named function in a single library write; an empty batch is rejected.
/// </summary>
public record RemoveLibraryFunctionsCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<string> Names) : ICommand<IReadOnlyList<string>>;

internal sealed class RemoveLibraryFunctionsCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<RemoveLibraryFunctionsCommand, IReadOnlyList<string>>
{
    public async Task<Result<IReadOnlyList<string>>> Handle(
        RemoveLibraryFunctionsCommand request,
        CancellationToken ct)
    {
        var reject = BatchWriter.RejectEmpty(request.Names, "function names");
        if (reject is not null)
        {
            return Result.Failure<IReadOnlyList<string>>(reject);
        }

        return await orchestrator.ExecuteLibraryWriteAsync<IReadOnlyList<string>>(
            request.Library,
            request.Branch,
            request.Author,
            FunctionBatchCommitMessage.Remove(request.Names),
            persistence => BatchWriter.Apply(
                request.Names,
                name => FunctionWriter.Remove(
                    persistence.Ontology,
                    persistence.InstanceMaps,
                    request.Library,
                    name)),
            ct);
    }
}
