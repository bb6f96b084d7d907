using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Licensing;
using Selravo.Pulse.Application.Instances;
using Selravo.Pulse.Domain.Licenses;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Services.Portal;

namespace Selravo.Pulse.App;

/// <summary>
/// Maps the `/instances/**` endpoints for monitored instances (v2 frontend).
///
/// The v2 frontend's instance-management surface (catalog, detail + licence history, delete,
/// and licence import) is owned by `/v2/instances` and
/// `/v2/instances/{id}*` — but unlike the telemetry-scoped charts these are *administrative*
/// routes (the v1 sidebar's Instances section / Configure → Instances editor): they serve the
/// whole catalogue ignoring the region/environment scope, are granted to the Administrator
/// role only (not the broader frontend roles), and are *excluded from the OpenAPI document*
/// — the v2 console and these mutation endpoints share the `/v2/instances/**` path space,
/// where a parameter-name conflict (`{instanceId}` on the console chart routes vs `{id}` here)
/// crashes Swashbuckle's document generation and sinks every `/swagger/*` request.
/// </summary>
public static class AppInstancesEndpoints
{
    /// <summary>
    /// Every route mapped here requires the UiAdministratorAccess policy and is kept out of the
    /// OpenAPI document.
    /// </summary>
    public static IEndpointRouteBuilder MapAppInstances(this IEndpointRouteBuilder group)
    {
        group.MapGet("/instances", async (
            [FromServices] ISender sender,
            CancellationToken cancellationToken) =>
        {
            // Both queries must succeed before any row is built; a failure in either returns a
            // problem response with that error's message.
            var instancesResult = await sender.Send(new GetInstancesQuery(), cancellationToken);
            if (!instancesResult.IsSuccess)
                return Results.Problem(detail: instancesResult.Error.Message);

            var licensesResult = await sender.Send(new GetLicensesQuery(), cancellationToken);
            if (!licensesResult.IsSuccess)
                return Results.Problem(detail: licensesResult.Error.Message);

            // Roll the fleet's licences up per instance for the catalogue's badge (#169):
            // grouped once here rather than per row.
            var licensesByInstanceId = licensesResult.Value.GroupBy(l => l.InstanceId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // One timestamp for the whole response so every row's day counts are measured from the
            // same instant.
            var utcNow = DateTime.UtcNow;
            var rows = instancesResult.Value
                .Select(instance =>
                {
                    // Instances with no licences get a null list from GetValueOrDefault, which
                    // InstanceLicenseRollup.For receives as-is.
                    var rollup = InstanceLicenseRollup.For(
                        licensesByInstanceId.GetValueOrDefault(instance.InstanceId), utcNow);

                    return new InstanceCatalogRow(
                        instance.InstanceId,
                        instance.Label,
                        instance.InstanceType,
                        instance.Status,
                        instance.OrganizationId,
                        rollup.Validity,
                        rollup.DaysUntilExpiry,
                        rollup.DaysUntilGraceEnd,
                        rollup.Count,
                        instance.CreatedAt,
                        instance.UpdatedAt);
                })
                .ToList();

            return Results.Ok(rows);
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        group.MapGet("/instances/{id}", async (
            string id,
            [FromServices] ISender sender,
            CancellationToken cancellationToken) =>
        {
            var instanceResult = await sender.Send(new GetInstanceQuery(id), cancellationToken);
            if (!instanceResult.IsSuccess)
            {
                // Only a not-found instance maps to 404; any other failure becomes a problem
                // response.
                return instanceResult.Error.ErrorCode == ErrorType.NotFound
                    ? Results.NotFound()
                    : Results.Problem(detail: instanceResult.Error.Message);
            }

            var relationshipsResult = await sender.Send(new GetInstanceRelationshipsQuery(id), cancellationToken);
            if (!relationshipsResult.IsSuccess)
                return Results.Problem(detail: relationshipsResult.Error.Message);

            var licensesResult = await sender.Send(new GetInstanceLicensesQuery(id), cancellationToken);
            if (!licensesResult.IsSuccess)
                return Results.Problem(detail: licensesResult.Error.Message);

            // Fleet-wide lookup powers parent/child link names; one query, built once.
            var allInstancesResult = await sender.Send(new GetInstancesQuery(), cancellationToken);
            if (!allInstancesResult.IsSuccess)
                return Results.Problem(detail: allInstancesResult.Error.Message);

            // Grouping before ToDictionary keeps duplicate instance ids from throwing; the first
            // label seen wins.
            var labelsByInstanceId = allInstancesResult.Value
                .GroupBy(i => i.InstanceId)
                .ToDictionary(g => g.Key, g => g.First().Label);

            InstanceDetailDto detail = InstanceDetailMapper.ToDetailDto(
                instanceResult.Value,
                relationshipsResult.Value,
                licensesResult.Value,
                labelsByInstanceId);

            return Results.Ok(detail);
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        group.MapDelete("/instances/{id}", async (
            string id,
            [FromServices] ISender sender,
            [FromServices] IHubContext<UIHub, IUIHubClient> uiHub,
            [FromServices] ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
        {
            // The push happens only after a successful delete and carries the value the command
            // returns.
            var result = await sender.Send(new DeleteInstanceCommand(id), cancellationToken);
            if (!result.IsSuccess)
                return result.Error.ToHttpResult();

            // #128: a deletion has no relationship snapshot to diff — pushing the instance
            // alongside it gives every client the same "removed" signal the v2 catalogue
            // uses to drop its row.
            await CacheSyncService.PushInstanceChangedToUiAsync(
                uiHub,
                result.Value,
                Selravo.Portal.Shared.Notifications.ChangeType.Deleted,
                loggerFactory.CreateLogger("AppInstancesEndpoints.InstanceDelete"));

            return Results.Ok();
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        group.MapAppInstanceLicenseImport();

        return group;
    }

    /// <summary>
    /// The licence-bundle size ceiling the import endpoint enforces, taken from
    /// `LicenseBundleLimits.Default`.
    /// </summary>
    private static long MaxBundleBytes => LicenseBundleLimits.Default.MaxArchiveBytes;

    /// <summary>
    /// Mount the v2 frontend's licence import — `POST /instances/{id}/licenses/import` — onto
    /// `/v2/instances`, Administrator-only like the rest of the catalogue surface. The import
    /// itself stays in <see cref="ImportInstanceLicensesCommand"/>; the SignalR broadcasts go
    /// through <see cref="CacheSyncService"/>.
    /// </summary>
    private static IEndpointRouteBuilder MapAppInstanceLicenseImport(this IEndpointRouteBuilder group)
    {
        // Route parameter is named id; the console chart routes in the same path space use
        // instanceId, which is why every route here is excluded from the API description.
        group.MapPost("/instances/{id}/licenses/import", async (
            // The body is read through the request rather than bound as `byte[]`'s
            // single-content-type body source — one explicit size check covers both directions.
            string id,
            HttpRequest httpRequest,
            [FromServices] ISender sender,
            [FromServices] IHubContext<PulseHub> hub,
            [FromServices] IHubContext<UIHub, IUIHubClient> uiHub,
            [FromServices] ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
        {
            var logger = loggerFactory.CreateLogger("AppInstancesEndpoints.LicenseImport");

            // Null here means only that the cap was exceeded.
            byte[]? bundle = await ReadBoundedBodyAsync(httpRequest, MaxBundleBytes, cancellationToken);
            if (bundle is null)
            {
                logger.LogWarning(
                    "License import for instance {InstanceId} refused: the uploaded file exceeds the {Limit}-byte limit",
                    id,
                    MaxBundleBytes);
                return Results.Problem(
                    detail: $"The license file exceeds the {MaxBundleBytes}-byte limit.",
                    statusCode: StatusCodes.Status413PayloadTooLarge);
            }

            var result = await sender.Send(new ImportInstanceLicensesCommand(id, bundle), cancellationToken);
            if (!result.IsSuccess)
                return result.Error.ToHttpResult();

            // Each imported licence is pushed to the component hub and to the UI hub
            // with its own change type.
            var imported = result.Value;
            // Rows are built from every applied licence before the broadcasts, so the response
            // lists all of them regardless of push order.
            var rows = imported.Select(a => InstanceDetailMapper.ToLicenseRow(a.License)).ToList();
            // Pushes are awaited one licence at a time, component hub before UI hub, after the
            // import has already succeeded.
            foreach (var applied in imported)
            {
                await CacheSyncService.PushLicenseChangedToComponentAsync(
                    hub, applied.License, applied.ChangeType, logger);
                await CacheSyncService.PushLicenseChangedToUiAsync(
                    uiHub, applied.License, applied.ChangeType, logger);
            }

            return Results.Ok(new InstanceLicenseImportResult(id, rows));
        }).RequireAuthorization("UiAdministratorAccess").ExcludeFromDescription();

        return group;
    }

    /// <summary>
    /// Read the request body into a `byte[]` in 8 KB chunks, bailing out the moment it exceeds
    /// <paramref name="maxBytes"/>: the `Content-Length` check up front dispatches the common case
    /// (a clear, declared-and-real oversized request); the running total stops chunked uploads.
    /// Returns `null` when the cap is exceeded — the caller turns that into a 413.
    /// </summary>
    internal static async Task<byte[]?> ReadBoundedBodyAsync(HttpRequest request, long maxBytes, CancellationToken cancellationToken)
    {
        // A declared Content-Length above the cap is refused before any byte is read; a missing
        // header falls through to the running-total check below.
        if (request.ContentLength is { } declared && declared > maxBytes)
            return null;

        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await request.Body.ReadAsync(chunk, cancellationToken)) > 0)
        {
            // Checked before writing, so the buffer never holds more than maxBytes; a body of
            // exactly maxBytes is accepted. With an 8192-byte chunk and a 10000-byte cap, the
            // second full chunk (8192 + 8192 = 16384) returns null.
            if (buffer.Length + read > maxBytes)
                return null;
            buffer.Write(chunk, 0, read);
        }
        // An empty body yields an empty array rather than null, so only an oversized body is
        // reported as 413 by the caller.
        return buffer.ToArray();
    }
}
