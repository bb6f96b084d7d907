/*
 * Serves one administrator-only dashboard endpoint. It gathers readings from the pulse store, the
 * certificate services, the portal client and the status services into an OverviewReadings record,
 * then maps that record into the response. Clients, licenses, refused components, gage usage and
 * message state are each awaited in turn. Two private helpers build the refused-component list and
 * the gage summary. One UTC timestamp is taken first and passed to the gage reader, the message
 * reader and the mapper, so every time-based figure is measured from the same instant.
 */
using Microsoft.AspNetCore.Mvc;
using Selravo.Pulse.Application.Messages;
using Selravo.Pulse.Domain.Instances;
using Selravo.Pulse.Services.Certificates;
using Selravo.Pulse.Services.Gage;
using Selravo.Pulse.Services.Messages;
using Selravo.Pulse.Services.Portal;
using Selravo.Portal.Client;

namespace Selravo.Pulse.App;

public static class AppOverviewEndpoints
{
    public static IEndpointRouteBuilder MapAppOverview(this IEndpointRouteBuilder group)
    {
        group.MapGet("/overview", async (
            [FromServices] IPulse pulse,
            [FromServices] IPulseCertificateService certificateService,
            [FromServices] IPulseRootCAService rootCaService,
            [FromServices] Microsoft.Extensions.Configuration.IConfiguration configuration,
            [FromServices] PortalClient portalClient,
            [FromServices] IPortalSyncStatus portalSyncStatus,
            [FromServices] GageCounterManager gageCounters,
            [FromServices] IMessageForwarderStatus forwarderStatus,
            [FromServices] IComponentDeclarationStatus declarationStatus) =>
        {
            var nowUtc = DateTime.UtcNow;
            var r = new OverviewReadings(
                Clients: (await pulse.Clients.GetAllAsync())
                    .Select(client => new ClientReading(client.Id, client.LastConnectedAt))
                    .ToList(),
                UserCount: pulse.Users.Count,
                Certificates: AppCertificatesEndpoints.ReadCertificates(certificateService, rootCaService, configuration),
                Portal: new PortalReadings(
                    Connected: portalClient.IsConnected,
                    LastSyncAt: portalSyncStatus.LastSyncAt,
                    InstanceCount: pulse.Instances.Count,
                    LicenseExpiries: (await pulse.Licenses.GetAllAsync())
                        .Select(l => l.ExpiryDate)
                        .ToList(),
                    IdentityRefusal: portalClient.IdentityRefusal,
                    RefusedComponents: await ReadRefusedComponentsAsync(pulse, declarationStatus)),
                Gage: await ReadGageAsync(pulse, gageCounters, nowUtc),
                Messages: await MessagesOverviewReader.ReadAsync(pulse, portalClient, forwarderStatus, nowUtc));

            return Results.Ok(PulseOverviewMapper.Map(r, nowUtc));
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        return group;
    }

    // Names refused components by their mirrored label and type when the
    // instance is already known; otherwise the label stays null and the
    // type zero.
    private static async Task<IReadOnlyList<RefusedComponentReading>> ReadRefusedComponentsAsync(
        IPulse pulse, IComponentDeclarationStatus declarationStatus)
    {
        var refused = declarationStatus.Refused;
        // When nothing is refused, an empty array is returned before the instance list is loaded.
        if (refused.Count == 0)
        {
            return Array.Empty<RefusedComponentReading>();
        }

        var instances = await pulse.Instances.GetAllAsync();
        // Ordering by the boolean IsLocal puts rows where it is false before local rows. GroupBy
        // keeps that order inside each group, so the lookups below take a non-local row's label
        // and type before a local one's. Groups are keyed by InstanceId with ordinal comparison
        // and are matched against each declaration's serial.
        var mirrored = instances
            .OrderBy(instance => LocalInstanceId.IsLocal(instance.Id))
            .GroupBy(instance => instance.InstanceId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);

        return refused
            .Select(declaration =>
            {
                var rows = mirrored.GetValueOrDefault(declaration.Serial) ?? [];
                var label = rows.Select(row => row.Label)
                    .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));
                // An InstanceType of 0 counts as unset, so the first row with a nonzero type is
                // used.
                var type = rows.Select(row => row.InstanceType)
                    .FirstOrDefault(it => it != 0);
                return new RefusedComponentReading(
                    declaration.Serial,
                    declaration.Component,
                    label,
                    type,
                    declaration.SinceUtc);
            })
            .ToList();
    }

    private static async Task<GageReadings> ReadGageAsync(IPulse pulse, GageCounterManager counters, DateTime nowUtc)
    {
        var providers = await pulse.GageProviders.GetAllAsync();
        // The usage window is the 24 hours ending at nowUtc. With nowUtc at 09:00, it runs from
        // 09:00 the previous day to 09:00, and RequestsLast24h is the number of entries returned.
        var recent = await pulse.GageUsageLog.ReadRangeAsync(nowUtc.AddDays(-1), nowUtc);
        var subjects = await GageThrottleReader.ReadSubjectsAsync(counters, pulse, nowUtc);
        return new GageReadings(
            ProvidersEnabled: providers.Count(p => p.Enabled),
            ProvidersTotal: providers.Count,
            RequestsLast24h: recent.Count,
            ThrottledCallers: GageThrottleReader.CountThrottled(subjects, nowUtc));
    }
}
