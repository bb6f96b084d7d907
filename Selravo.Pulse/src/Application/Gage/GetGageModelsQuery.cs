using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>
/// Browses the Gage model catalog built from every model provider, annotated with the
/// current license state when a <see cref="PulseGageLicenseSource"/> is available.
/// </summary>
public record GetGageModelsQuery : IQuery<GageModelCatalogDto>;

/// <summary>Handles <see cref="GetGageModelsQuery"/>.</summary>
internal sealed class GetGageModelsQueryHandler : IQueryHandler<GetGageModelsQuery, GageModelCatalogDto>
{
    private readonly IPulse _pulse;
    private readonly PulseGageLicenseSource? _license;

    /// <summary>
    /// The license source is optional, so the catalog still builds on hosts that never register
    /// one.
    /// </summary>
    public GetGageModelsQueryHandler(IPulse pulse, PulseGageLicenseSource? license = null)
    {
        _pulse = pulse;
        _license = license;
    }

    /// <summary>
    /// Projects all providers into the Gage model catalog together with the current license state.
    /// </summary>
    public async Task<Result<GageModelCatalogDto>> Handle(GetGageModelsQuery request, CancellationToken cancellationToken)
    {
        // Every provider is loaded before projection, so catalog size follows the provider count.
        var providers = await _pulse.GageProviders.GetAllAsync();

        // With no license source the catalog gets a null license state instead of failing the
        // query.
        return Result.Success(GageModelCatalogProjection.Project(providers, _license?.Current()));
    }
}
