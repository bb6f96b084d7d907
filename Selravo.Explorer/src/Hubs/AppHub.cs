/*
 * A SignalR hub that lets each client connection join and leave live updates for items and stream
 * table rows for requested time windows. Subscribe registers with the realtime orchestrator before
 * joining the item's group, while Unsubscribe leaves the group before deregistering. StreamTable
 * parses a JSON request list, gathers raw data once over the combined window and yields projected
 * batches. On disconnect, every subscription of the connection is torn down.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Providers.Orchestrators;
using Microsoft.Extensions.Logging;

namespace Selravo.Explorer.Hubs;

internal sealed class AppHub : Hub<IAppHubClient>, IAppHubInvoke {
  private SubscriptionOrchestrator subscriptionOrchestrator;
  private RealtimeDataOrchestrator liveDataOrchestrator;
  private RawDataOrchestrator rawOrchestrator;
  private ILogger<AppHub> logger;

  public AppHub(
      SubscriptionOrchestrator subscriptionOrchestrator,
    RealtimeDataOrchestrator liveDataOrchestrator,
      RawDataOrchestrator rawOrchestrator,
      ILogger<AppHub> logger) {
    this.subscriptionOrchestrator = subscriptionOrchestrator;
    this.liveDataOrchestrator = liveDataOrchestrator;
    this.rawOrchestrator = rawOrchestrator;
    this.logger = logger;
  }

  public async ValueTask Subscribe(Shared.ItemReference item) {
    var result = await liveDataOrchestrator.SubscribeAsync(Context.ConnectionId, item, Context.ConnectionAborted);
    if (!result.IsSuccess) {
      throw new HubException($"Subscribe failed for source '{item.Id}': {result.Error}");
    }
    // The group is joined only after the orchestrator reports success, so a failed subscribe
    // throws to the caller without adding the connection.
    await Groups.AddToGroupAsync(Context.ConnectionId, GetGroup(item));
  }

  public async ValueTask Unsubscribe(Shared.ItemReference item) {
    await Groups.RemoveFromGroupAsync(Context.ConnectionId, GetGroup(item));
    await liveDataOrchestrator.UnsubscribeAsync(Context.ConnectionId, item, Context.ConnectionAborted);
  }

  public async IAsyncEnumerable<Shared.TableRowBatch> StreamTable(string requestsJson, [EnumeratorCancellation] CancellationToken ct) {
    IList<Shared.GetTableQueryRequest> requests;
    try {
      requests = Services.TableRequestParser.Parse(requestsJson);
    } catch (Exception ex) {
      logger.LogWarning(ex, "Malformed table request payload on StreamTable");
      throw new HubException($"Malformed table request payload: {ex.Message}");
    }

    var refs = requests.SelectMany(r => r.ItemReferences).ToList();
    // No requests, or requests naming no items, end the stream without any batch.
    if (refs.Count == 0) {
      yield break;
    }
    // One window covers all requests; requests spanning 10–20 and 15–30 gather 10–30 once.
    var windowStart = requests.Min(r => r.Start);
    var windowEnd = requests.Max(r => r.End);

    var gather = rawOrchestrator.Gather(refs, windowStart, windowEnd, ct);
    if (!gather.IsSuccess) {
      logger.LogWarning("Table gather failed: {Error}", gather.Error);
      throw new HubException(gather.Error.ToString());
    }

    await foreach (var batch in Services.TableBatchProjector.Project(refs, gather.Value, batchRows: 64, periodStart: windowStart, ct: ct).ConfigureAwait(false)) {
      yield return batch;
    }
  }

  public override async Task OnDisconnectedAsync(Exception? exception) {
    if (exception != null) {
      logger.LogWarning(exception, "Connection {ConnectionId} dropped with error", Context.ConnectionId);
    }
    try {
      // CancellationToken.None lets teardown finish after the connection is gone, and errors are
      // caught so base.OnDisconnectedAsync still runs.
      await subscriptionOrchestrator.UnsubscribeAllAsync(Context.ConnectionId, CancellationToken.None);
    } catch (Exception ex) {
      logger.LogError(ex, "Failed to tear down subscriptions for connection {ConnectionId}", Context.ConnectionId);
    }
    await base.OnDisconnectedAsync(exception);
  }

  /// <summary>
  /// The same id with different binding keys gives separate groups, so Subscribe and Unsubscribe
  /// must build the name identically.
  /// </summary>
  public static string GetGroup(Shared.ItemReference item) => $"live-{item.Id}-{item.BindingKey()}";
}
