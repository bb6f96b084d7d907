using Selravo.Portal.Shared.Notifications;

namespace Selravo.Pulse.App;

/// <summary>
/// Defines the client-side methods for the UI SignalR hub.
/// </summary>
public interface IUIHubClient
{
    /// <summary>
    /// Method for the hub to push UI-specific notifications to the client.
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    Task UiReceiveMessage(UiMessageReceived message);
    /// <summary>
    /// The change kind travels with the instance, so one method covers every kind of change.
    /// </summary>
    Task UiInstanceChanged(UiInstanceChanged instance, ChangeType change);
    Task UiLicenseChanged(UiLicenseChanged license, ChangeType change);
}
