/*
 * Declares the async-disposable client contract for an I3X server: server info, object listing,
 * history and current-value reads, plus a subscription flow. CreateSubscriptionAsync returns a
 * string that fits the subscriptionId parameter of RegisterItemsAsync and StreamAsync, both keyed
 * by the same clientId.
 */
namespace Selravo.Connect.CESMII.I3X;

public interface II3xClient : IAsyncDisposable
{
    Task<I3xServerInfo>                          GetInfoAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<I3xObjectInstance>>       ListObjectsAsync(string typeElementId, string namespaceUri, CancellationToken cancellationToken);
    Task<IReadOnlyList<I3xVqt>>              GetHistoryAsync(string elementId, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken);
    /// <summary>
    /// A null result lets the call report no current value.
    /// </summary>
    Task<I3xVqt?>                            GetCurrentValueAsync(string elementId, CancellationToken cancellationToken);
    Task<string>                             CreateSubscriptionAsync(string clientId, string displayName, CancellationToken cancellationToken);
    Task                                     RegisterItemsAsync(string clientId, string subscriptionId, IReadOnlyList<string> elementIds, CancellationToken cancellationToken);
    IAsyncEnumerable<I3xSyncUpdateEntry>     StreamAsync(string clientId, string subscriptionId, CancellationToken cancellationToken);
}
