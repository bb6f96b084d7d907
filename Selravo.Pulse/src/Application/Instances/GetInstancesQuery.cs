/*
 * Returns every instance from pulse, unfiltered and always as a success. The query record carries
 * no parameters.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Application.Instances;

public record GetInstancesQuery() : IQuery<List<Domain.Instances.Instance>>;

internal sealed class GetInstancesQueryHandler(IPulse pulse)
    : IQueryHandler<GetInstancesQuery, List<Domain.Instances.Instance>>
{
    public async Task<Result<List<Domain.Instances.Instance>>> Handle(GetInstancesQuery request, CancellationToken cancellationToken)
    {
        // An exception from GetAllAsync propagates out of Handle rather than becoming a failed
        // Result.
        List<Domain.Instances.Instance> instances = await pulse.Instances.GetAllAsync();
        return Result.Success(instances);
    }
}
