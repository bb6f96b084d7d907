using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// Once-per-distinct logging for the two metadata-caused reasons a record loses part (or
/// all) of its destination: a token with no value, and a sanitised token value. A missing
/// token is reported once per subscription and instance at Warning; repeats are not logged.
/// Sent-unkeyed is Debug-only and likewise logged once per distinct occurrence.
/// </summary>
public sealed class EgressDestinationLog
{
    /// <summary>
    /// A set of dedupe keys; the byte value is unused. It grows until Clear is called.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _logged = new(StringComparer.Ordinal);

    /// <summary>Returns true only for the first (Warning) logging of this token for the instance.</summary>
    public bool Warn(ILogger log, EgressSubscription subscription, string? instanceUri, string template, string token)
    {
        // TryAdd is atomic, so among concurrent callers only one gets true and logs the Warning.
        if (!_logged.TryAdd(Key(subscription, instanceUri, token, false), 0))
            return false;

        log.LogWarning(
            "Subscription '{Name}' instance '{Instance}': destination '{Template}' has no value for [{Token}] yet (metadata not loaded, property not declared, or null); the row was dropped.",
            subscription.Name,
            instanceUri ?? string.Empty,
            template,
            token);
        return true;
    }

    public void DebugKey(
        ILogger log, EgressSubscription subscription, string? instanceUri,
        string template, string token, string keyNoun = "record key", string itemNoun = "record")
    {
        // The Debug level is checked first so that no key is recorded while Debug is off; if it is
        // later turned on, the occurrence still logs once.
        if (!log.IsEnabled(LogLevel.Debug) || !_logged.TryAdd(Key(subscription, instanceUri, token, true), 0))
            return;

        log.LogDebug(
            "Subscription '{Name}' instance '{Instance}': {KeyNoun} '{Template}' has no value for [{Token}] yet; the {ItemNoun} is sent unkeyed.",
            subscription.Name, instanceUri ?? string.Empty, keyNoun, template, token, itemNoun);
    }

    /// <summary>
    /// Does nothing for an empty <paramref name="segments"/>. The entry is scoped to the
    /// subscription: the first occurrence logs the whole template at Warning, every distinct
    /// segment after that goes to Debug.
    /// </summary>
    public void Sanitised(ILogger log, EgressSubscription subscription, string template, IReadOnlyList<EgressSanitisedSegment> segments)
    {
        if (segments.Count == 0)
            return;

        // The first non-empty call per subscription claims the Warning and also marks its own
        // segments as seen, so they are not logged again at Debug.
        if (_logged.TryAdd(string.Join('\n', "sanitised", subscription.Key), 0))
        {
            foreach (EgressSanitisedSegment s in segments)
                _logged.TryAdd(SegmentKey(subscription, s), 0);

            log.LogWarning(
                "Subscription '{Name}': destination '{Template}' had values changed to be legal for the target: {Changes}. Further changes for this subscription are logged at Debug.",
                subscription.Name, template, string.Join("; ", segments.Select(
                    s => $"[{s.Token}] '{s.Original}' -> '{s.Result}'")));
            return;
        }

        if (!log.IsEnabled(LogLevel.Debug))
            return;

        // Segments are keyed by token and original value, so a different original for the same
        // token logs once more at Debug.
        foreach (EgressSanitisedSegment s in segments)
        {
            if (_logged.TryAdd(SegmentKey(subscription, s), 0))
            {
                log.LogDebug(
                    "Subscription '{Name}': destination '{Template}' value of [{Token}] '{Original}' changed to '{Result}' to be legal for the target.",
                    subscription.Name, template, s.Token, s.Original, s.Result);
            }
        }
    }

    private static string SegmentKey(EgressSubscription subscription, EgressSanitisedSegment segment)
        => string.Join('\n', "segment", subscription.Key, segment.Token, segment.Original);

    public void Clear() => _logged.Clear();

    /// <summary>
    /// The kind prefix keeps dropped-row and unkeyed entries apart for the same token; a null
    /// instance shares the key of an empty one.
    /// </summary>
    private static string Key(EgressSubscription subscription, string? instanceUri, string token, bool key)
        => string.Join('\n', key ? "key" : "dest", subscription.Key, instanceUri ?? string.Empty, token);
}
