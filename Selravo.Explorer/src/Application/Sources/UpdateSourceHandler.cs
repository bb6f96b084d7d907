using MediatR;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Endpoints;
using Selravo.Explorer.Providers.Orchestrators;

namespace Selravo.Explorer.Application.Sources;

/// <summary>
/// Renames and/or updates a source's details; the stored type is kept.
/// </summary>
internal sealed class UpdateSourceHandler(SourceOrchestrator orchestrator)
    : IRequestHandler<UpdateSourceRequest, Result>
{
    public async Task<Result> Handle(UpdateSourceRequest request, CancellationToken ct)
    {
        var result = await orchestrator.UpdateAsync(request.SourceId, request.Name, request.Details, ct);
        return result.IsSuccess ? Result.Success() : Result.Failure(result.Error);
    }
}
