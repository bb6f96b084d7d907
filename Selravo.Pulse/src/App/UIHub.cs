/*
 * SignalR hub that sorts UI connections into named groups. Administrators join their group on
 * connect, and clients join or leave the overview, instance-catalog and per-instance groups by
 * calling the subscribe methods. Joining a group needs the UiAdministratorAccess policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Selravo.Pulse.App;

public sealed class UIHub : Hub<IUIHubClient>
{
    internal const string OverviewGroup = "overview";
    internal const string InstanceCatalogGroup = "instance-catalog";
    internal const string AdministratorsGroup = "administrators";

    /// <summary>
    /// Builds a group name from the id as given, so "abc" becomes "instance-abc"; subscribe and
    /// unsubscribe both use it, so their names match.
    /// </summary>
    internal static string InstanceGroup(string instanceId) => $"instance-{instanceId}";

    public override async Task OnConnectedAsync()
    {
        // When there is no user, "is true" fails and the connection stays out of the group.
        if (Context.User?.IsInRole("pulse:administrator") is true)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, AdministratorsGroup);
        }

        await base.OnConnectedAsync();
    }

    [Authorize(Policy = "UiAdministratorAccess")]
    public Task SubscribeToInstanceCatalog() =>
        Groups.AddToGroupAsync(Context.ConnectionId, InstanceCatalogGroup);

    /// <summary>
    /// Unsubscribe methods carry no policy, so any admitted connection can leave.
    /// </summary>
    public Task UnsubscribeFromInstanceCatalog() =>
        Groups.RemoveFromGroupAsync(Context.ConnectionId, InstanceCatalogGroup);

    [Authorize(Policy = "UiAdministratorAccess")]
    public Task SubscribeToOverview() =>
        Groups.AddToGroupAsync(Context.ConnectionId, OverviewGroup);

    public Task UnsubscribeFromOverview() =>
        Groups.RemoveFromGroupAsync(Context.ConnectionId, OverviewGroup);

    [Authorize(Policy = "UiAdministratorAccess")]
    public Task SubscribeToInstance(string instanceId) =>
        Groups.AddToGroupAsync(Context.ConnectionId, InstanceGroup(instanceId));

    public Task UnsubscribeFromInstance(string instanceId) =>
        Groups.RemoveFromGroupAsync(Context.ConnectionId, InstanceGroup(instanceId));
}
