/*
 * Answers the list-all client policy query by handing the pulse's client policy store to the
 * shared policy helper. The generic argument selects the client policy domain entity. The handler
 * adds no filtering or mapping of its own.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>Lists every Gage client policy.</summary>
public record GetGageClientPoliciesQuery : IQuery<List<GagePolicyDto>>;

/// <summary>Retrieves all Gage client policies.</summary>
internal sealed class GetGageClientPoliciesQueryHandler : IQueryHandler<GetGageClientPoliciesQuery, List<GagePolicyDto>>
{
    private readonly IPulse _pulse;

    public GetGageClientPoliciesQueryHandler(IPulse pulse) => _pulse = pulse;

    /// <summary>
    /// The helper's task is returned directly, so its result or failure reaches the caller
    /// unchanged.
    /// </summary>
    public Task<Result<List<GagePolicyDto>>> Handle(GetGageClientPoliciesQuery request, CancellationToken cancellationToken)
        => GagePolicyOperations.GetAllAsync<Domain.Gage.GageClientPolicy>(_pulse.GageClientPolicies);
}
