/*
 * Tracks open server-sent-event subscribers per dataset and hands back those whose tag patterns
 * match a given tag. Register creates a connection with a bounded 1000-event channel. Unregister
 * removes a connection and completes its channel, and application shutdown completes the channels
 * of every connection still registered. The two lookup methods share one filter that checks
 * subscription type, dataset and patterns.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Sse;

public class SseConnectionManager : ISseConnectionManager
{
    private readonly IWildcardMatcher _matcher;
    private readonly ILogger<SseConnectionManager> _logger;
    private readonly ConcurrentDictionary<string, SseConnection> _connections = new();

    public SseConnectionManager(IWildcardMatcher matcher, ILogger<SseConnectionManager> logger, IHostApplicationLifetime lifetime)
    {
        _matcher = matcher;
        _logger = logger;
        // TryComplete marks each channel finished, so a reader ends once it has drained what is
        // queued. The connections themselves stay in the dictionary.
        lifetime.ApplicationStopping.Register(() =>
        {
            _logger.LogDebug("Application stopping — closing {Count} SSE connection(s)", _connections.Count);
            foreach (var conn in _connections.Values)
            {
                conn.Channel.Writer.TryComplete();
            }
        });
    }

    public SseConnection Register(string dataset, string[] patterns, SseSubscriptionType type, CancellationToken cancellationToken)
    {
        var connection = new SseConnection
        {
            Dataset = dataset,
            Patterns = patterns,
            Type = type,
            Channel = Channel.CreateBounded<SseEvent>(new BoundedChannelOptions(1000)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false,
            }),
            CancellationToken = cancellationToken
        };

        // ConnectionId is a fresh Guid for each connection, so the result of TryAdd is not
        // checked.
        _connections.TryAdd(connection.ConnectionId, connection);
        _logger.LogDebug(
            "SSE {Type} connection {ConnectionId} registered for dataset {Dataset} with patterns: {Patterns}",
            type,
            connection.ConnectionId,
            dataset,
            string.Join(", ", patterns));

        return connection;
    }

    public void Unregister(string connectionId)
    {
        if (_connections.TryRemove(connectionId, out var connection))
        {
            // An unknown or already removed id does nothing. TryComplete on a channel already
            // closed at shutdown just returns false.
            connection.Channel.Writer.TryComplete();
            _logger.LogDebug("SSE connection {ConnectionId} unregistered", connectionId);
        }
    }

    public IEnumerable<SseConnection> GetMatchingDataConnections(string dataset, string tagname) => GetMatchingConnections(dataset, tagname, SseSubscriptionType.Data);

    public IEnumerable<SseConnection> GetMatchingTagConnections(string dataset, string tagname) => GetMatchingConnections(dataset, tagname, SseSubscriptionType.Tag);

    /// <summary>
    /// A lazy iterator over a concurrent dictionary: connections added or removed while it runs may
    /// or may not be seen.
    /// </summary>
    private IEnumerable<SseConnection> GetMatchingConnections(string dataset, string tagname, SseSubscriptionType type)
    {
        foreach (var conn in _connections.Values)
        {
            if (conn.Type != type || !string.Equals(conn.Dataset, dataset, StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var pattern in conn.Patterns)
            {
                // An exact match, ignoring case, is checked before the wildcard matcher. A
                // connection with no patterns never matches.
                if (string.Equals(pattern, tagname, StringComparison.OrdinalIgnoreCase) ||
                    _matcher.MatchesPattern(tagname, pattern))
                {
                    yield return conn;
                    // Stops at the first matching pattern, so a connection is yielded at most
                    // once.
                    break;
                }
            }
        }
    }
}


public class SseConnection
{
    public string ConnectionId { get; init; } = Guid.NewGuid().ToString();
    public SseSubscriptionType Type { get; init; }
    public string Dataset { get; init; } = string.Empty;
    public string[] Patterns { get; init; } = [];
    /// <summary>
    /// Has no default value; Register always sets it.
    /// </summary>
    public Channel<SseEvent> Channel { get; init; }
    public CancellationToken CancellationToken { get; init; }
}

public record SseDataEvent(string Tagname, TVQ Tvq) : SseEvent(Tagname);
public record SseTagEvent(string Tagname, TagChangedResponse TagChanged) : SseEvent(Tagname);

/// <summary>
/// The shared base carries the tag name, so data and tag events can travel through the same channel
/// type.
/// </summary>
public abstract record SseEvent(string Tagname);
