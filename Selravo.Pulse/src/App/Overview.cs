using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Selravo.Portal.Client;
using Selravo.Pulse.Domain;

namespace Selravo.Pulse.App;

/// <summary>
/// Projection of a component instance's last-connect time, shown on
/// the overview's "last activity" tile.
/// </summary>
public sealed record ClientReading(string ClientId, DateTime? LastConnectedAt);

/// <summary>
/// Snapshot of the gage (throttling) surface — providers + the last
/// 24 hours' request count.
/// </summary>
public sealed record GageReadings(
    int ProvidersEnabled,
    int ProvidersTotal,
    int RequestsLast24h,
    int ThrottledCallers);

/// <summary>
/// Panel-side snapshot of the gage surface — provider counts, the last
/// 24 hours' request count and throttled callers.
/// </summary>
public sealed record GagePanel(
    int ProvidersEnabled,
    int ProvidersTotal,
    int RequestsLast24h,
    int ThrottledCallers);

/// <summary>
/// Aggregated overview readings handed to the markup. Plain records so
/// the markup stays testable and the endpoint owns the service-reaching side.
/// </summary>
public sealed record OverviewReadings(
    IReadOnlyList<ClientReading> Clients,
    int UserCount,
    CertificatesViewModel Certificates,
    PortalReadings Portal,
    GageReadings Gage,
    MessagesOverview Messages);
