/*
 * Fetches one user policy by the query's Id through the shared policy helper. The helper receives
 * the user policy store, that Id and an entity name.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>Retrieves a Gage user policy by id.</summary>
public record GetGageUserPolicyQuery(string Id) : IQuery<GagePolicyDto>;

/// <summary>Handles <see cref="GetGageUserPolicyQuery"/>.</summary>
internal sealed class GetGageUserPolicyQueryHandler : IQueryHandler<GetGageUserPolicyQuery, GagePolicyDto>
{
    private readonly IPulse _pulse;

    public GetGageUserPolicyQueryHandler(IPulse pulse) => _pulse = pulse;

    /// <summary>
    /// "GageUserPolicy" is the entity name, which keeps it distinct from the client-policy lookup's
    /// "GageClientPolicy".
    /// </summary>
    public Task<Result<GagePolicyDto>> Handle(GetGageUserPolicyQuery request, CancellationToken cancellationToken)
        => GagePolicyOperations.GetAsync<Domain.Gage.GageUserPolicy>(
            _pulse.GageUserPolicies, request.Id, "GageUserPolicy");
}
