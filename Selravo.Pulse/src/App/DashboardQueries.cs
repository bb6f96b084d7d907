using System;
using System.Collections.Generic;

namespace Selravo.Pulse.App;

/// <summary>
/// Client-side configuration target: one <c>(File, ParentKey, SectionKey)</c>
/// tuple per component, with a flag telling whether the component on this
/// client may rewrite the file.
/// </summary>
public sealed record ClientConfigTarget(
    string Component,
    string File,
    string ParentKey,      // empty for root-level SectionKey
    string SectionKey,
    bool Enabled);

/// <summary><c>Dashboard.Identity</c> panel wire shape.</summary>
public sealed record IdentityPanel(
    int Clients,
    int Users);

/// <summary><c>Dashboard.Certificates</c> panel wire shape.</summary>
public sealed record CertificatesPanel(
    bool IsAutoManageEnabled,
    CertificateSummary? Leaf,
    CertificateSummary? RootCa);

/// <summary>Per-cert summary block.</summary>
public sealed record CertificateSummary(
    string Subject,
    string Thumbprint,
    int DaysUntilExpiration,
    double TotalValidityDays,
    bool IsValid);

/// <summary><c>Dashboard.Instances</c> panel wire shape.</summary>
public sealed record InstancesPanel(
    int Mirrored,
    LicenseCounts Licenses);

/// <summary>
/// Four-band license aggregation: Total / Expired / Expiring / ExpiringWithinDays.
/// </summary>
public sealed record LicenseCounts(
    int Total,
    int Expired,
    int Expiring,
    int ExpiringWithinDays);

/// <summary><c>Dashboard.Portal</c> panel wire shape.</summary>
public sealed record PortalPanel(
    bool Connected,
    DateTime? LastSyncAt,
    IdentityRefusalSummary? IdentityRefusal,
    IReadOnlyList<RefusedComponent>? RefusedComponents);
