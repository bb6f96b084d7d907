/*
 * Fetches one client policy by the query's Id through the shared policy helper. The helper
 * receives the client policy store, that Id and an entity name.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>Retrieves a Gage client policy by id.</summary>
public record GetGageClientPolicyQuery(string Id) : IQuery<GagePolicyDto>;

/// <summary>Handles <see cref="GetGageClientPolicyQuery"/>.</summary>
internal sealed class GetGageClientPolicyQueryHandler : IQueryHandler<GetGageClientPolicyQuery, GagePolicyDto>
{
    private readonly IPulse _pulse;

    public GetGageClientPolicyQueryHandler(IPulse pulse) => _pulse = pulse;

    /// <summary>
    /// Apart from the store and the entity type, the "GageClientPolicy" name string is the only
    /// argument that differs from the user-policy lookup handler.
    /// </summary>
    public Task<Result<GagePolicyDto>> Handle(GetGageClientPolicyQuery request, CancellationToken cancellationToken)
        => GagePolicyOperations.GetAsync<Domain.Gage.GageClientPolicy>(
            _pulse.GageClientPolicies, request.Id, "GageClientPolicy");
}
