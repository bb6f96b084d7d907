/*
 * Declares the calls a server can push to UI hub clients: activity events, and for the app hub,
 * stack tree snapshots and a config-changed notice.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Selravo.Core.Activity;
using Selravo.Core.UI.Contracts;
using Selravo.Starter.Application.Stacks;

namespace Selravo.Starter.Hubs;

public interface IUiActivityHubClient
{
    Task ReceiveActivity(ActivityEvent activity);
}

[HubReceiver(nameof(HubRoutes.App))]
public interface IUiHubClient : IUiActivityHubClient
{
    Task UiReceiveStackSnapshot(IReadOnlyList<StackNode> tree);
    Task UiReceiveConfigChanged();
}
