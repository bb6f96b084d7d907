/*
 * Mirrors Portal's instance and license change events into Pulse's own store, then relays them to
 * component clients on PulseHub and to browser clients on UIHub. StartAsync subscribes the two
 * handlers on the Portal client, seeds Pulse's own instance row and logs the mirror's row counts,
 * while StopAsync removes the same handlers. Each event passes through an async void handler into
 * an internal Apply method. That method validates the payload, reconciles the stored row, stamps
 * the sync status and then pushes notifications. Failures while applying or pushing are caught and
 * logged as warnings rather than rethrown.
 */
using Microsoft.AspNetCore.SignalR;
using Selravo.Core.Licensing;
using Selravo.Portal.Client;
using Selravo.Portal.Shared.Instances;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Notifications;
using Selravo.Pulse.App;
using Selravo.Pulse.Domain.Instances;
using Selravo.Pulse.Domain.Licenses;
using Selravo.Pulse.Presentation.Mapping.Instances;
using Selravo.Pulse.Presentation.Mapping.Licenses;
using Selravo.Pulse.Services.Instances;

namespace Selravo.Pulse.Services.Portal;

/// <summary>
/// Bridges Portal's real-time instance and license change notifications
/// onto Pulse's own mirror and its SignalR hubs.
/// </summary>
public sealed class CacheSyncService : IHostedService
{
    /// <summary>
    /// Source of the change events; the handlers are attached in StartAsync and detached in
    /// StopAsync.
    /// </summary>
    private readonly PortalClient _client;
    private readonly IPulse _pulse;
    /// <summary>
    /// Component-facing hub; messages go to groups named "instance-{InstanceId}".
    /// </summary>
    private readonly IHubContext<PulseHub> _hub;
    private readonly IHubContext<Selravo.Pulse.App.UIHub, IUIHubClient> _uiHub;
    /// <summary>
    /// Stamped with the current UTC time each time a change has been applied to the store without
    /// throwing.
    /// </summary>
    private readonly PortalSyncStatus _syncStatus;
    private readonly ILogger<CacheSyncService> _logger;

    public CacheSyncService(
        PortalClient client,
        IPulse pulse,
        IHubContext<PulseHub> hub,
        IHubContext<Selravo.Pulse.App.UIHub, IUIHubClient> uiHub,
        PortalSyncStatus syncStatus,
        ILogger<CacheSyncService> logger)
    {
        _client = client;
        _pulse = pulse;
        _hub = hub;
        _uiHub = uiHub;
        _syncStatus = syncStatus;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken ct)
    {
        // Subscribing before seeding means events raised while seeding and counting run are
        // already handled.
        _client.OnInstanceChanged += HandleInstanceChanged;
        _client.OnLicenseChanged += HandleLicenseChanged;

        try
        {
            // A seeding failure is only logged, so the host still starts and the bridge stays
            // subscribed.
            await LocalInstanceRecorder.SeedSelfAsync(_pulse, _logger);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Seeding Pulse's own instance row failed: {Error}", ex.Message);
        }

        // Each repository is read in full here only to report its size in the startup log.
        var licenseCount = (await _pulse.Licenses.GetAllAsync()).Count;
        var instanceCount = (await _pulse.Instances.GetAllAsync()).Count;
        var relationshipCount = (await _pulse.InstanceRelationships.GetAllAsync()).Count;
        _logger.LogInformation(
            "CacheSyncService is bridging Portal changes onto the mirror; it holds {Licenses} license(s), {Instances} instance(s), {Relationships} relationship(s)",
            licenseCount, instanceCount, relationshipCount);
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken ct)
    {
        // Method-group delegates for the same instance method compare equal, so these removals
        // detach exactly what StartAsync attached.
        _client.OnInstanceChanged -= HandleInstanceChanged;
        _client.OnLicenseChanged -= HandleLicenseChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Must match the client's event signature, so it is async void; the awaited Apply method
    /// catches its own failures inside its try block.
    /// </summary>
    private async void HandleInstanceChanged(InstanceDto dto, ChangeType changeType)
    {
        await ApplyInstanceChangedAsync(dto, changeType);
    }

    internal async Task ApplyInstanceChangedAsync(InstanceDto dto, ChangeType changeType)
    {
        // A change whose Id or InstanceId is null/empty would corrupt the
        // mirror, so it is refused up front.
        if (string.IsNullOrEmpty(dto.Id))
        {
            _logger.LogWarning("Ignoring InstanceChanged with null/empty Id for InstanceId {InstanceId}", dto.InstanceId);
            return;
        }

        if (string.IsNullOrEmpty(dto.InstanceId))
        {
            _logger.LogWarning("Ignoring InstanceChanged with null/empty InstanceId for Id {Id}", dto.Id);
            return;
        }

        try
        {
            // Mapping sits inside the try, so a DTO that fails to map is logged instead of
            // escaping the event handler.
            var incoming = InstanceDtoMapper.FromDto(dto);

            // Rows are matched on InstanceId, not on Id, by loading every instance and taking the
            // first match, so two different Ids for one instance still meet here.
            var existing = (await _pulse.Instances.GetAllAsync())
                .FirstOrDefault(i => i.InstanceId == dto.InstanceId);

            // What the UI must be told about: usually the same transition
            // as the mirror, but a deletion is reported as an update of the
            // row that remains.
            var uiTransition = incoming;
            var uiChangeType = changeType;

            switch (changeType)
            {
                case ChangeType.Created:
                case ChangeType.Updated:
                    // Created and Updated are treated alike as an upsert: for example, an Updated
                    // for an unknown instance is added, and a Created for a known one with the
                    // same Id is updated.
                    if (existing is null)
                    {
                        await _pulse.Instances.AddAsync(incoming);
                    }
                    else if (string.Equals(existing.Id, incoming.Id, StringComparison.Ordinal))
                    {
                        // Portal confirmed an id Pulse already knew — just
                        // refresh the projection, don't add a second row.
                        await _pulse.Instances.UpdateAsync(incoming);
                    }
                    else
                    {
                        // Portal knows this instance under a different id
                        // than the stored row — swap rows rather than
                        // leaving two rows for the same instance_id.
                        await _pulse.Instances.DeleteAsync(existing.Id);
                        // Delete then add rather than update, because the stored Id itself
                        // changes; the UI is still sent the incoming row with the original change
                        // type.
                        await _pulse.Instances.AddAsync(incoming);

                        // Replacing a locally observed row is an expected
                        // lifecycle event, so it is logged at Information.
                        if (LocalInstanceId.IsLocal(existing.Id))
                        {
                            _logger.LogInformation(
                                "Portal confirmed instance {InstanceId}; the locally observed row it replaces has been superseded",
                                dto.InstanceId);
                        }
                    }
                    break;

                // If no row exists for the instance, the store is untouched, but the sync status
                // is still stamped and the UI still receives the incoming row as Deleted.
                case ChangeType.Deleted:
                    if (existing is not null)
                    {
                        if (LocalInstanceId.IsLocal(existing.Id))
                        {
                            // Already the locally observed row: it stays,
                            // and the UI is sent it back as an update.
                            uiTransition = existing;
                            uiChangeType = ChangeType.Updated;
                        }
                        else
                        {
                            // The row is reverted to the locally observed
                            // projection under its stable local id, keeping
                            // InstanceId, Label, InstanceType and CreatedAt.
                            var reverted = new Instance
                            {
                                Id = LocalInstanceId.For(existing.InstanceId),
                                InstanceId = existing.InstanceId,
                                OrganizationId = null,
                                Label = existing.Label,
                                InstanceType = existing.InstanceType,
                                Status = LocalInstanceRecorder.ActiveStatus,
                                CreatedAt = existing.CreatedAt,
                                UpdatedAt = DateTime.UtcNow,
                            };
                            // The Id changes to the local one, so the old row is removed and the
                            // reverted row added rather than updated in place.
                            await _pulse.Instances.DeleteAsync(existing.Id);
                            await _pulse.Instances.AddAsync(reverted);
                            uiTransition = reverted;
                            uiChangeType = ChangeType.Updated;
                            _logger.LogInformation(
                                "Portal deleted instance {InstanceId}; its row has been reverted to locally observed and holds no Portal record",
                                dto.InstanceId);
                        }
                    }
                    break;
            }

            // Reached only when the switch finished without throwing; a store failure skips this
            // stamp and both pushes.
            _syncStatus.MarkSynced(DateTime.UtcNow);

            // Components receive the raw DTO and the original change type, even when the UI is
            // told about a reverted row as Updated.
            await _hub.Clients.Group($"instance-{dto.InstanceId}")
                .SendAsync("InstanceChanged", dto, changeType);

            // The UI push catches its own errors, so a failed broadcast does not reach the outer
            // catch.
            await PushInstanceChangedToUiAsync(_uiHub, uiTransition, uiChangeType, _logger);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to apply InstanceChanged for {InstanceId}: {Error}", dto.InstanceId, ex.Message);
        }
    }

    /// <summary>
    /// Async void for the same reason as the instance handler; the Apply method does its own
    /// catching.
    /// </summary>
    private async void HandleLicenseChanged(LicenseJwtDto envelope, ChangeType changeType)
    {
        await ApplyLicenseChangedAsync(envelope, changeType);
    }

    internal async Task ApplyLicenseChangedAsync(LicenseJwtDto envelope, ChangeType changeType)
    {
        // A change whose License.Id is null/empty would corrupt the mirror,
        // so it is refused up front.
        if (string.IsNullOrEmpty(envelope.License.Id))
        {
            _logger.LogWarning("Ignoring LicenseChanged with null/empty License.Id");
            return;
        }

        try
        {
            // `iat` is read from the raw `jwt` itself rather than carried
            // as a separate envelope field.
            JwtClaimsReader.TryReadIat(envelope.Jwt, out var issuedAtUnix);

            // Looked up by license Id; the result decides both the instance binding for deletions
            // and whether to add or update.
            var existing = await _pulse.Licenses.GetAsync(envelope.License.Id);

            // A deletion keeps the stored row's instance; any other change
            // must name its instance through the JWT's `iid` claim.
            string instanceId;
            if (changeType == ChangeType.Deleted)
            {
                // A deletion of a license the mirror never held yields an empty instance id, which
                // later suppresses both pushes.
                instanceId = existing?.InstanceId ?? "";
            }
            else if (JwtClaimsReader.TryReadIid(envelope.Jwt, out var jwtIid))
            {
                instanceId = jwtIid;
            }
            else
            {
                _logger.LogWarning(
                    "Refusing LicenseChanged ({ChangeType}) for license {LicenseId}: its JWT is malformed or carries no readable 'iid' claim, so the license cannot be bound to an instance",
                    changeType, envelope.License.Id);
                return;
            }

            // Built for every change type, including deletions, so the log line and pushes can
            // describe the license.
            var license = LicenseDtoMapper.FromEnvelope(envelope, issuedAtUnix, instanceId);

            switch (changeType)
            {
                case ChangeType.Created:
                case ChangeType.Updated:
                    // Upsert as for instances: the stored row's presence, not the change type,
                    // chooses between add and update.
                    if (existing is null)
                    {
                        await _pulse.Licenses.AddAsync(license);
                    }
                    else
                    {
                        await _pulse.Licenses.UpdateAsync(license);
                    }
                    break;

                case ChangeType.Deleted:
                    // Deleting a license that is not stored changes nothing, yet the sync status
                    // is still stamped.
                    if (existing is not null)
                    {
                        await _pulse.Licenses.DeleteAsync(envelope.License.Id);
                    }
                    break;
            }

            _syncStatus.MarkSynced(DateTime.UtcNow);

            _logger.LogInformation(
                "Applied LicenseChanged ({Change}) for {InstanceId}: license {LicenseId}, type {LicenseType}, expiry {ExpiryDate:u}",
                changeType, license.InstanceId, license.Id, license.LicenseType, license.ExpiryDate);

            // Without an instance id there is no group to address, so neither hub is notified.
            if (!string.IsNullOrEmpty(license.InstanceId))
            {
                await PushLicenseChangedToComponentAsync(_hub, license, changeType, _logger);
                await PushLicenseChangedToUiAsync(_uiHub, license, changeType, _logger);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to apply LicenseChanged for {LicenseId}: {Error}", envelope.License.Id, ex.Message);
        }
    }

    /// <summary>
    /// Static and parameterised on hub and logger, so it can be called without a service instance;
    /// the payload is an envelope rebuilt from the mapped license, not the one Portal sent.
    /// </summary>
    internal static async Task PushLicenseChangedToComponentAsync(
        IHubContext<PulseHub> hub,
        License license,
        ChangeType changeType,
        ILogger logger)
    {
        try
        {
            await hub.Clients.Group($"instance-{license.InstanceId}").SendAsync(
                "LicenseChanged",
                LicenseDtoMapper.ToEnvelope(license),
                changeType);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                "LicenseChanged push to component {InstanceId} failed for license {LicenseId}: {Error}",
                license.InstanceId, license.Id, ex.Message);
        }
    }

    internal static async Task PushInstanceChangedToUiAsync(
        IHubContext<Selravo.Pulse.App.UIHub, IUIHubClient> uiHub,
        Instance instance,
        ChangeType changeType,
        ILogger logger)
    {
        try
        {
            // One descriptor is built and sent to three groups in turn; if any send throws, the
            // remaining sends are skipped and the failure is only logged.
            var descriptor = InstanceDetailMapper.ToInstanceChanged(instance);
            await uiHub.Clients.Group(Selravo.Pulse.App.UIHub.InstanceGroup(instance.InstanceId))
                .UiInstanceChanged(descriptor, changeType);

            // Also broadcast onto the "overview" group.
            await uiHub.Clients.Group("overview").UiInstanceChanged(descriptor, changeType);

            // And onto the "instance-catalog" group, whose views span every
            // instance rather than a single one.
            await uiHub.Clients.Group("instance-catalog").UiInstanceChanged(descriptor, changeType);
        }
        catch (Exception ex)
        {
            logger.LogWarning("UiInstanceChanged push failed for {InstanceId}: {Error}", instance.InstanceId, ex.Message);
        }
    }

    internal static async Task PushLicenseChangedToUiAsync(
        IHubContext<Selravo.Pulse.App.UIHub, IUIHubClient> uiHub,
        License license,
        ChangeType changeType,
        ILogger logger)
    {
        try
        {
            // License changes go to the instance's UI group and the overview group, but not to the
            // instance-catalog group that instance changes also reach.
            var descriptor = new UiLicenseChanged(license.InstanceId, InstanceDetailMapper.ToLicenseRow(license));
            await uiHub.Clients.Group(Selravo.Pulse.App.UIHub.InstanceGroup(license.InstanceId))
                .UiLicenseChanged(descriptor, changeType);

            // Sent after the instance group, so a failure there also skips this overview send.
            await uiHub.Clients.Group("overview").UiLicenseChanged(descriptor, changeType);
        }
        catch (Exception ex)
        {
            logger.LogWarning("UiLicenseChanged push failed for license {LicenseId}: {Error}", license.Id, ex.Message);
        }
    }
}
