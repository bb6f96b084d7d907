using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Abstractions.Interfaces;

/// <summary>
/// Broadcasts a single realtime tick to all connected clients that subscribe to the item.
/// </summary>
public interface IRealtimeDataBroadcaster
{
  /// <summary>
  /// Pushes one time-value tick only to clients subscribed to that item.
  /// </summary>
  Task BroadcastAsync(ItemReference item, TVQ tvq, CancellationToken ct = default);
}
