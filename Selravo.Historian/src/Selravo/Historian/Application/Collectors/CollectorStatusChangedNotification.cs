using MediatR;
using Selravo.Historian.Collectors;

namespace Selravo.Historian.Application.Collectors;

/// <summary>
/// Raised whenever a data-source plugin's presence or connection state changes, so the
/// UI can show a live "collectors connected" indicator.
/// </summary>
/// <param name="Plugin">The plugin that changed state.</param>
/// <param name="Removed">
/// <see langword="true"/> when the plugin has been dropped; <see langword="false"/> otherwise.
/// </param>
public sealed record CollectorStatusChangedNotification(PluginStatus Plugin, bool Removed = false)
    : INotification;
