namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// Paged list of instances matching a DomainInstancesQuery. Returns lightweight InstanceRecords
/// — full property detail is fetched via a separate per-instance history query.
/// </summary>
public sealed record DomainInstancesResponse(
    IReadOnlyList<InstanceRecord> Items,
    int TotalCount,
    int Page,
    int PageSize);
