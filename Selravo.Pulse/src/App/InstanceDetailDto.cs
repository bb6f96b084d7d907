/*
 * Immutable record of one instance with its timestamps, a local-observation flag, and read-only
 * lists of its relationship rows and license rows.
 */
namespace Selravo.Pulse.App;

public sealed record InstanceDetailDto(
    string InstanceId,
    string Label,
    int InstanceType,
    int Status,
    string OrganizationId,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    bool LocallyObserved,
    IReadOnlyList<InstanceRelationshipRow> Relationships,
    IReadOnlyList<InstanceLicenseRow> Licenses);
