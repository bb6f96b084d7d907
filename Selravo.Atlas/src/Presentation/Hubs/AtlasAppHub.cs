using Microsoft.AspNetCore.SignalR;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Push-only hub for the app: the server sends repository-change and world-state notices
/// (<see cref="RepositoryChangePushNotifier"/>, <see cref="WorldStatePushReactor"/>) to every
/// connection or to one user's connections; clients call nothing on it.
/// </summary>
public sealed class AtlasAppHub : Hub
{
}
