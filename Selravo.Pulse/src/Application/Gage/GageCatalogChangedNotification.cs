using MediatR;

namespace Selravo.Pulse.Application.Gage;

/// <summary>
/// Raised after the deployment's model catalog changes. A provider may have been created, its models
/// may have changed, or it may have been enabled, disabled, or removed. Subscribers re-pin whatever they
/// derived from the catalog, because the names they hold can have gone stale. The notification carries
/// no payload and says nothing about what the write was.
/// </summary>
public sealed record GageCatalogChangedNotification : INotification;
