using Microsoft.Extensions.Logging;

using MediatR;

using Selravo.Core.Agent.Providers;

namespace Selravo.Pulse.Application.Gage;

/// <summary>
/// The Gage in-process model-catalog subscriber. When a write changes what the deployment may serve
/// (see <see cref="GageCatalogChangedNotification"/>), it re-pins this cloud's own <see cref="GageModelRegistry"/>.
/// That keeps the completion endpoint's pin from serving a deleted model. Re-pinning after every change
/// keeps the registry in sync without checking which changes affect the catalog. When no registry is
/// registered, the handler does nothing.
/// </summary>
internal sealed class GageCatalogRePinHandler : INotificationHandler<GageCatalogChangedNotification>
{
    private readonly ILogger<GageCatalogRePinHandler> logger;
    private readonly GageModelRegistry? registry;

    private const string Component = "Gage";

    /// <summary>
    /// The registry is optional so the handler still resolves on a cloud that registers none; the
    /// null default is what lets the container construct it there.
    /// </summary>
    public GageCatalogRePinHandler(ILogger<GageCatalogRePinHandler> logger, GageModelRegistry? registry = null)
    {
        this.logger = logger;
        this.registry = registry;
    }

    public async Task Handle(GageCatalogChangedNotification notification, CancellationToken cancellationToken)
    {
        if (registry is null) return;  // no registry on this cloud: nothing to re-pin
        // The pin runs on every catalog change, whatever the write was, because the notification
        // carries nothing to filter on.
        await registry.PinAsync(cancellationToken);
        logger.LogDebug("{Component} Pulse re-pinned its own model catalog in-process after a provider change.", Component);
    }
}
