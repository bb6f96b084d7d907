/*
 * SignalR hub through which clients subscribe to live tag values and tag metadata per dataset.
 * Each subscription joins a group named from its kind, dataset and pattern. Wildcard patterns are
 * validated, registered with the shared SignalRSubscriptionManager and counted per connection, so
 * a pattern is dropped only when its last subscriber leaves. After joining, the caller receives a
 * snapshot of the matching tags, either their latest values or their tag info, fetched through
 * MediatR queries in batches of 100.
 */
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Selravo.Historian.Application.Data;
using Selravo.Historian.Application.Tags;
using Microsoft.Extensions.Logging;
using Selravo.Historian.Shared;

namespace Selravo.Historian
{
    public class HistorianHub : Hub
    {
        private readonly ISender _sender;
        private readonly IWildcardMatcher _wildcardMatcher;
        private readonly SignalRSubscriptionManager _subscriptionManager;
        private readonly ILogger<HistorianHub> _logger;
        /// <summary>
        /// Maps a group name to the connection ids that subscribed to it with a wildcard pattern. A
        /// hub instance lives for a single call, so this state is static and shared by all
        /// instances, and every access to it takes _patternLock.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> _patternConnections = new();
        private static readonly object _patternLock = new();

        public HistorianHub(
            ISender sender,
            IWildcardMatcher wildcardMatcher,
            SignalRSubscriptionManager subscriptionManager,
            ILogger<HistorianHub> logger)
        {
            _sender = sender;
            _wildcardMatcher = wildcardMatcher;
            _subscriptionManager = subscriptionManager;
            _logger = logger;
        }

        public override async Task OnConnectedAsync()
        {
            // Sent to every connected client, not just the new one, as a "Connected" message
            // carrying the new connection id.
            await Clients.All.SendAsync("Connected", $"{Context.ConnectionId} has connected");
        }

        [Obsolete("Use SubscribeToData")]
        public async Task Subscribe(string dataset, string pattern)
        {
            await SubscribeToData(dataset, pattern);
        }

        [Obsolete("Use UnsubscribeFromData")]
        public async Task Unsubscribe(string dataset, string pattern)
        {
            await UnsubscribeFromData(dataset, pattern);
        }

        public async Task SubscribeToData(string dataset, string pattern)
        {
            // Built in the same form as the names GetMatchingDataGroups returns for routing; e.g.
            // dataset ds1 and pattern area/+ give data-ds1-area/+.
            var group = $"data-{dataset}-{pattern}";

            if (_wildcardMatcher.IsWildcardPattern(pattern))
            {
                if (!_wildcardMatcher.IsValidWildcardPattern(pattern))
                {
                    _logger.LogWarning(
                        "Invalid wildcard pattern: {Pattern} for {Dataset} from connection {ConnectionId}",
                        pattern, dataset, Context.ConnectionId);
                    // An invalid pattern such as a/#/b is only logged: the caller joins no group,
                    // gets no snapshot and sees no error.
                    return;
                }

                // Registering, counting and joining the group all happen before the snapshot is
                // read, so this connection is already in the group while the snapshot is gathered.
                _subscriptionManager.AddDataPattern(dataset, pattern);
                TrackPattern(group, Context.ConnectionId);
                await Groups.AddToGroupAsync(Context.ConnectionId, group);

                // A failed tag lookup yields an empty list, so only the snapshot is skipped and
                // the subscription stays in place.
                var matchingTags = await _wildcardMatcher.GetMatchingTagsAsync(dataset, pattern);
                await SendInitialTVQs(dataset, matchingTags);
            }
            else
            {
                // Without + or #, the pattern is taken as one exact tag name: it is neither
                // registered with the manager nor counted, and the snapshot covers just that tag.
                await Groups.AddToGroupAsync(Context.ConnectionId, group);
                await SendInitialTVQs(dataset, [pattern]);
            }
        }

        public async Task UnsubscribeFromData(string dataset, string pattern)
        {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, $"data-{dataset}-{pattern}");
            if (_wildcardMatcher.IsWildcardPattern(pattern))
            {
                // The pattern is removed for the whole dataset only once no tracked connection
                // still uses it.
                if (UntrackPattern($"data-{dataset}-{pattern}", Context.ConnectionId))
                {
                    _subscriptionManager.RemoveDataPattern(dataset, pattern);
                }
            }
        }

        public async Task SubscribeToTags(string dataset, string pattern)
        {
            // Tag-info groups use the tag- prefix, matching GetMatchingTagGroups, and share the
            // static counting map with data groups; the prefix keeps the two kinds apart.
            var group = $"tag-{dataset}-{pattern}";

            if (_wildcardMatcher.IsWildcardPattern(pattern))
            {
                if (!_wildcardMatcher.IsValidWildcardPattern(pattern))
                {
                    _logger.LogWarning(
                        "Invalid wildcard pattern: {Pattern} for {Dataset} from connection {ConnectionId}",
                        pattern, dataset, Context.ConnectionId);
                    return;
                }

                _subscriptionManager.AddTagPattern(dataset, pattern);
                TrackPattern(group, Context.ConnectionId);
                await Groups.AddToGroupAsync(Context.ConnectionId, group);

                var matchingTags = await _wildcardMatcher.GetMatchingTagsAsync(dataset, pattern);
                await SendInitialTagInfos(dataset, matchingTags);
            }
            else
            {
                await Groups.AddToGroupAsync(Context.ConnectionId, group);
                await SendInitialTagInfos(dataset, [pattern]);
            }
        }

        public async Task UnsubscribeFromTags(string dataset, string pattern)
        {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, $"tag-{dataset}-{pattern}");
            if (_wildcardMatcher.IsWildcardPattern(pattern))
            {
                // Same counting as for data patterns: RemoveTagPattern runs only once no tracked
                // connection is left.
                if (UntrackPattern($"tag-{dataset}-{pattern}", Context.ConnectionId))
                {
                    _subscriptionManager.RemoveTagPattern(dataset, pattern);
                }
            }
        }

        /// <summary>
        /// Creates the set on first use; subscribing the same connection twice leaves one entry, so
        /// a single unsubscribe clears it.
        /// </summary>
        private static void TrackPattern(string key, string connectionId)
        {
            lock (_patternLock)
            {
                if (!_patternConnections.TryGetValue(key, out var ids))
                {
                    ids = new HashSet<string>();
                    _patternConnections[key] = ids;
                }
                ids.Add(connectionId);
            }
        }

        /// <summary>
        /// Returns whether no tracked connection still uses the key. Example: A and B subscribe to
        /// data-ds1-a/#; A leaving leaves {B} and returns false, B leaving empties the set, which
        /// is removed, and returns true.
        /// </summary>
        private static bool UntrackPattern(string key, string connectionId)
        {
            lock (_patternLock)
            {
                if (!_patternConnections.TryGetValue(key, out var ids))
                {
                    // A key that was never tracked counts as unused, so the caller removes the
                    // pattern from the manager anyway.
                    return true;
                }
                ids.Remove(connectionId);
                if (ids.Count > 0)
                {
                    return false;
                }
                _patternConnections.Remove(key);
                return true;
            }
        }

        private async Task SendInitialTVQs(string dataset, List<string> tagnames)
        {
            // At most 100 names per query: 250 names give queries of 100, 100 and 50, and an
            // exception in one batch doesn't stop the later ones.
            var batches = tagnames.Chunk(100);

            foreach (var batch in batches)
            {
                try
                {
                    var query = new GetTVQsQuery(dataset, batch);
                    var result = await _sender.Send(query);

                    if (result.IsSuccess)
                    {
                        if (result.Value.Tags.Count > 0)
                        {
                            foreach (var tvq in result.Value.Tags)
                            {
                                if (tvq.Data.Count > 0)
                                {
                                    // Only the last element of each tag's Data is sent, as its
                                    // latest value; tags with no data are skipped.
                                    var latestValue = tvq.Data.Last();
                                    var response = new HubResponse()
                                    {
                                        Dataset = dataset,
                                        Tagname = tvq.TagInfo.Name,
                                        TVQ = latestValue
                                    };

                                    await Clients.Caller.SendAsync("Data", response);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private async Task SendInitialTagInfos(string dataset, List<string> tagnames)
        {
            var batches = tagnames.Chunk(100);

            foreach (var batch in batches)
            {
                try
                {
                    // The query takes only the dataset, so each batch loads the dataset's full tag
                    // list and filters it by the batch's names.
                    var query = new GetTagsQuery(dataset);
                    var result = await _sender.Send(query);

                    if (result.IsSuccess)
                    {
                        // Names are compared ignoring case, like the wildcard regex, so a literal
                        // pattern that differs only in case still finds its tag.
                        var batchSet = new HashSet<string>(batch, StringComparer.OrdinalIgnoreCase);
                        var matching = result.Value.Values.SelectMany(t => t)
                            .Where(t => batchSet.Contains(t.Name));

                        foreach (var tag in matching)
                        {
                            var response = new TagChangedResponse()
                            {
                                Dataset = dataset,
                                Tagname = tag.Name,
                                TagInfo = tag,
                                Type = NotificationType.Created,
                                Timestamp = DateTime.UtcNow
                            };

                            await Clients.Caller.SendAsync("TagChanged", response);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
