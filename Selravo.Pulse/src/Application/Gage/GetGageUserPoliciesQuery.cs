/*
 * Mirrors the client-policy list handler for user policies. The pulse's user policy store goes to
 * the shared helper, typed to the user policy domain entity, and the helper's result is returned
 * as is.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>Lists every Gage user policy.</summary>
public record GetGageUserPoliciesQuery : IQuery<List<GagePolicyDto>>;

/// <summary>Retrieves all Gage user policies.</summary>
internal sealed class GetGageUserPoliciesQueryHandler : IQueryHandler<GetGageUserPoliciesQuery, List<GagePolicyDto>>
{
    private readonly IPulse _pulse;

    public GetGageUserPoliciesQueryHandler(IPulse pulse) => _pulse = pulse;

    public Task<Result<List<GagePolicyDto>>> Handle(GetGageUserPoliciesQuery request, CancellationToken cancellationToken)
        => GagePolicyOperations.GetAllAsync<Domain.Gage.GageUserPolicy>(_pulse.GageUserPolicies);
}
