/*
 * Immutable record of one instance: its identity, numeric type and status, license validity and
 * count, nullable day counts and timestamps.
 */
namespace Selravo.Pulse.App;

public sealed record InstanceCatalogRow(
    string InstanceId,
    string Label,
    int InstanceType,
    int Status,
    string OrganizationId,
    string LicenseValidity,
    int? DaysUntilExpiry,
    int? DaysUntilGraceEnd,
    int LicenseCount,
    DateTime CreatedAt,
    DateTime UpdatedAt);
