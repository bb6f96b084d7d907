/*
 * Looks up one instance by id by loading every instance through pulse and scanning for a match. A
 * missing id becomes an EntityNotFound failure instead of a null value.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Application.Instances;

public record GetInstanceQuery(string InstanceId) : IQuery<Domain.Instances.Instance>;

internal sealed class GetInstanceQueryHandler(IPulse pulse)
    : IQueryHandler<GetInstanceQuery, Domain.Instances.Instance>
{
    private const string Entity = "Instance";

    public async Task<Result<Domain.Instances.Instance>> Handle(GetInstanceQuery request, CancellationToken cancellationToken)
    {
        List<Domain.Instances.Instance> all = await pulse.Instances.GetAllAsync();
        // If several instances share the id, only the first one in the list from GetAllAsync is
        // returned.
        Domain.Instances.Instance? instance = all.FirstOrDefault(i => i.InstanceId == request.InstanceId);

        return instance is null
            ? Result.Failure<Domain.Instances.Instance>(Core.Domain.Abstractions.Error.EntityNotFound(Entity, request.InstanceId))
            : Result.Success(instance);
    }
}
