/*
 * Contract for sources tracking realtime subscriptions per connection id and item.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Abstractions.Interfaces;

public interface ICanSubscribeRealtime
{
  Task<Result> SubscribeAsync(string connectionId, ItemReference item, CancellationToken ct);
  Task<Result> UnsubscribeAsync(string connectionId, ItemReference item, CancellationToken ct);
  /// <summary>
  /// Returns a plain Task, not a Result, unlike the per-item calls.
  /// </summary>
  Task UnsubscribeAllAsync(string connectionId, CancellationToken ct);
}
