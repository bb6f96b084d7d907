/*
 * Returns the licenses that belong to one instance: the handler loads every license through pulse
 * and filters them in memory by instance id.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Application.Instances;

public record GetInstanceLicensesQuery(string InstanceId)
    : IQuery<List<Domain.Licenses.License>>;

internal sealed class GetInstanceLicensesQueryHandler(IPulse pulse)
    : IQueryHandler<GetInstanceLicensesQuery, List<Domain.Licenses.License>>
{
    public async Task<Result<List<Domain.Licenses.License>>> Handle(GetInstanceLicensesQuery request, CancellationToken cancellationToken)
    {
        List<Domain.Licenses.License> all = await pulse.Licenses.GetAllAsync();
        // Only licenses whose InstanceId equals the requested id are kept. An unknown id gives
        // Success with an empty list, not a failure.
        List<Domain.Licenses.License> filtered = all
            .Where(l => l.InstanceId == request.InstanceId)
            .ToList();

        return Result.Success(filtered);
    }
}
