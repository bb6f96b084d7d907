/*
 * Two SignalR hubs: the UI hub keeps the base connect behaviour, while the collector hub lets a
 * connection join or leave a group per collector instance. Each join or leave is mirrored in a
 * static map from instance id to a set of connection ids, so code outside the hub can ask whether
 * an instance has any subscribers before sending. On disconnect the connection is removed from
 * every instance's set.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

namespace Selravo.Collector.Hubs
{
    public sealed class UIHub : Hub<IUIHubClient>
    {
        public override Task OnConnectedAsync() => base.OnConnectedAsync();
    }

    public sealed class CollectorHub : Hub<ICollectorHubClient>
    {
        public const string Route = "/app/data";
        public const string UiRoute = "/app/subscribe";

        // Which connections are subscribed to which instance. Kept alongside
        // the groups so the producer side can check for subscribers directly.
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> InstanceSubscribers = new();

        /// <summary>
        /// True only when the instance has a set and it holds at least one connection; sets emptied
        /// by unsubscribes stay in the map and count as none.
        /// </summary>
        public static bool HasInstanceSubscribers(string instanceId)
            => InstanceSubscribers.TryGetValue(instanceId, out var subs) && !subs.IsEmpty;

        public async Task SubscribeToInstance(string instanceId)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, InstanceGroup(instanceId));
            InstanceSubscribers
                .GetOrAdd(instanceId, _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal))
                .TryAdd(Context.ConnectionId, 0);
        }

        public async Task UnsubscribeFromInstance(string instanceId)
        {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, InstanceGroup(instanceId));
            if (InstanceSubscribers.TryGetValue(instanceId, out var subs))
                subs.TryRemove(Context.ConnectionId, out _);
        }

        public override Task OnDisconnectedAsync(Exception? exception)
        {
            foreach (var subs in InstanceSubscribers.Values)
                subs.TryRemove(Context.ConnectionId, out _);
            return base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// Shared group name for subscribe and unsubscribe, e.g. instance id pump1 gives the group
        /// "instance-pump1".
        /// </summary>
        public static string InstanceGroup(string instanceId) => $"instance-{instanceId}";
    }
}
