using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Core.Activity;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

// ── Hub contract constants ───────────────────────────────────────────────────

public static class HubRoutes
{
    /// <summary>
    /// Route path clients connect to; client and server must use the same constant.
    /// </summary>
    public const string App = "/app/subscribe";
}

/// <summary>Consolidated server → client interface for the app hub.</summary>
[HubReceiver("App")]
public interface IAppHubClient
{
    Task UiReceiveSourcesChanged();

    /// <summary>
    /// Pushes one source's status; UiReceiveSourcesChanged above carries no payload, so the client
    /// must refetch.
    /// </summary>
    Task UiReceiveSourceStateChanged(SourceStatus status);

    Task ReceiveActivity(ActivityEvent ev);
    /// <summary>
    /// One TVQ per pushed update, sent only for items subscribed via IAppHubInvoke.Subscribe.
    /// </summary>
    Task OnDataChanged(ItemReference item, TVQ tvq);
}

/// <summary>Client → server methods on the app hub.</summary>
[HubInvoke("App")]
public interface IAppHubInvoke
{
    ValueTask Subscribe(ItemReference item);
    ValueTask Unsubscribe(ItemReference item);
    /// <summary>
    /// Requests arrive as a raw JSON string and results stream back in batches; cancelling ct ends
    /// the stream.
    /// </summary>
    IAsyncEnumerable<TableRowBatch> StreamTable(string requestsJson, CancellationToken ct);
}
