using System;
using System.Threading;
using System.Threading.Tasks;

using MediatR;

using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Selravo.Pulse.Application.Gage;

// The live-push leg of the model catalog. After a command persists a catalog
// change and publishes the notification, Pulse projects the catalog and
// delivers it to every member of the gage-catalog SignalR group.
//
// This is a delivery optimization, never the source of truth: delivery is
// best-effort, and a failure is logged rather than thrown.
internal sealed class GageCatalogBroadcastHandler : INotificationHandler<GageCatalogChangedNotification>
{
    private const string Component = "Gage";

    private IPulse pulse;
    private ILogger<GageCatalogBroadcastHandler> logger;
    private IHubContext<PulseHub>? hub;
    private PulseGageLicenseSource? license;

    public GageCatalogBroadcastHandler(IPulse pulse, ILogger<GageCatalogBroadcastHandler> logger,
        IHubContext<PulseHub>? hub = null, PulseGageLicenseSource? license = null)
    {
        this.pulse = pulse;
        this.logger = logger;
        this.hub = hub;
        this.license = license;
    }

    public async Task Handle(GageCatalogChangedNotification notification, CancellationToken cancellationToken)
    {
        // Without a hub there is nowhere to push, so the notification is dropped quietly and the
        // command that raised it is unaffected.
        if (this.hub == null)
        {
            // No SignalR host.
            return;
        }

        try
        {
            // The catalog is reread from the store rather than taken from the notification, so the
            // push reflects whatever is persisted when it runs.
            var providers = await this.pulse.GageProviders.GetAllAsync();
            // The license may be absent; Project is then given null, the same input used for the
            // change diff.
            var catalog = GageModelCatalogProjection.Project(providers, this.license?.Current());

            await this.hub.Clients.Group("gage-catalog").SendAsync("GageCatalogChanged", catalog, cancellationToken);

            this.logger.LogInformation(
                "{Component} model catalog change pushed to subscribed hosts: {Count} model(s), default '{Default}'.",
                Component, catalog.Models.Count, catalog.Default ?? "(none)");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Delivery is best-effort by design.
            this.logger.LogWarning(ex,
                "{Component} model catalog change could not be pushed to subscribed hosts; they converge on their next reconnect or periodic re-pin.", Component);
        }
    }
}
