using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Validation;

/// <summary>
/// Validation status of a library. The library is validated inside a library read through the
/// Orchestrator and described without a SHA. Nothing is cached.
/// </summary>
internal sealed class GetLibraryValidationStatusQueryHandler
    : IQueryHandler<GetLibraryValidationStatusQuery, ValidationStatusResponse>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetLibraryValidationStatusQueryHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    /// <inheritdoc />
    public async Task<Result<ValidationStatusResponse>> Handle(
        GetLibraryValidationStatusQuery request,
        CancellationToken ct)
    {
        // The library has no SHA to report, so an empty string takes its place and no verdict is
        // stored.
        return await _orchestrator.ExecuteLibraryReadAsync<ValidationStatusResponse>(
            request.Library,
            request.Branch,
            persistence => Result.Success(GetDomainValidationStatusQueryHandler.Describe(
                request.Branch, string.Empty, persistence.Validate(), persistence.FatalRuleIds)),
            ct);
    }
}
