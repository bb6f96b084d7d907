/*
 * Lists the relationships an instance takes part in, on either side, by loading all relationships
 * through pulse and filtering them in memory.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Application.Instances;

public record GetInstanceRelationshipsQuery(string InstanceId)
    : IQuery<List<Domain.Instances.InstanceRelationship>>;

internal sealed class GetInstanceRelationshipsQueryHandler(IPulse pulse)
    : IQueryHandler<GetInstanceRelationshipsQuery, List<Domain.Instances.InstanceRelationship>>
{
    public async Task<Result<List<Domain.Instances.InstanceRelationship>>> Handle(GetInstanceRelationshipsQuery request, CancellationToken cancellationToken)
    {
        List<Domain.Instances.InstanceRelationship> all = await pulse.InstanceRelationships.GetAllAsync();
        // A relationship matches when the instance is its source or its target. A self-link
        // appears once, and no match yields an empty successful list.
        List<Domain.Instances.InstanceRelationship> filtered = all
            .Where(r => r.SourceInstanceId == request.InstanceId || r.TargetInstanceId == request.InstanceId)
            .ToList();

        return Result.Success(filtered);
    }
}
