/*
 * Interface for a registry of server-sent-event connections, each registered under a dataset, tag
 * patterns and a subscription type, with lookups for the connections that match a dataset and tag
 * name.
 */
using Selravo.Storage;

namespace Selravo.Historian.Sse;

public interface ISseConnectionManager
{
    SseConnection Register(
        string dataset,
        string[] patterns,
        SseSubscriptionType type,
        CancellationToken cancellationToken
    );

    void Unregister(string connectionId);

    IEnumerable<SseConnection> GetMatchingDataConnections(string dataset, string tagname);

    IEnumerable<SseConnection> GetMatchingTagConnections(string dataset, string tagname);
}

public enum SseSubscriptionType
{
    Data,
    Tag,
}
