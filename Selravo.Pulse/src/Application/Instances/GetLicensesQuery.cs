/*
 * Returns all licenses from pulse as one successful result, with no filtering by instance.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Application.Instances;

public record GetLicensesQuery() : IQuery<List<Domain.Licenses.License>>;

internal sealed class GetLicensesQueryHandler(IPulse pulse)
    : IQueryHandler<GetLicensesQuery, List<Domain.Licenses.License>>
{
    public async Task<Result<List<Domain.Licenses.License>>> Handle(GetLicensesQuery request, CancellationToken cancellationToken)
    {
        // Nothing is narrowed here. GetInstanceLicensesQuery applies the per-instance filter to
        // this same source.
        List<Domain.Licenses.License> licenses = await pulse.Licenses.GetAllAsync();
        return Result.Success(licenses);
    }
}
