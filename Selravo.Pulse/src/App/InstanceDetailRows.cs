using Selravo.Portal.Shared;

using System;
using System.Collections.Generic;

namespace Selravo.Pulse.App;

// Subject-partitioned render payloads for the per-instance detail page.
public sealed record InstanceRelationshipRow(
    string Direction,
    string OtherInstanceId,
    string? OtherInstanceLabel,
    int RelationshipType);

/// <summary>
/// Validity is one of "inactive", "notYetEffective", "active", "grace" or "expired"; the day counts
/// come from the evaluator at the moment of mapping.
/// </summary>
public sealed record InstanceLicenseRow(
    string Id,
    int LicenseType,
    string Validity,
    int? DaysUntilExpiry,
    int? DaysUntilGraceEnd,
    DateTime? EffectiveDate,
    DateTime? ExpiryDate,
    int GracePeriod,
    IReadOnlyList<LicenseEntitlementRow> Entitlements,
    string Jwt);

/// <summary>
/// Unlimited is true when Limit is negative, and StaticCount is true when there is no Window.
/// </summary>
public sealed record LicenseEntitlementRow(
    string Metric,
    double Limit,
    bool Unlimited,
    TimeSpan? Window,
    bool StaticCount,
    int Policy,
    string PolicyLabel);

// Result of an import attempt: the persisted license rows for the instance.
public sealed record InstanceLicenseImportResult(
    string InstanceId,
    IReadOnlyList<InstanceLicenseRow> Licenses);
