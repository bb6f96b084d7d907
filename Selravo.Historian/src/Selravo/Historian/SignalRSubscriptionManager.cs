/*
 * Keeps, per dataset, the wildcard patterns that clients have subscribed to, separately for data
 * updates and tag changes, and turns a dataset and tag name into the SignalR group names whose
 * pattern matches. HistorianHub adds and removes patterns; lookups copy a pattern set under its
 * lock and then test each pattern through IWildcardMatcher outside it.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Selravo.Historian;

public class SignalRSubscriptionManager
{
    private readonly IWildcardMatcher _matcher;
    private readonly ILogger<SignalRSubscriptionManager> _logger;

    // Active patterns by dataset for efficient routing
    private readonly ConcurrentDictionary<string, HashSet<string>> _dataPatterns = new();
    /// <summary>
    /// The HashSet values are not thread-safe, so every change to or copy of a data set happens
    /// under this lock; the ConcurrentDictionary only guards the map of datasets.
    /// </summary>
    private readonly object _dataPatternLock = new();

    private readonly ConcurrentDictionary<string, HashSet<string>> _tagPatterns = new();
    private readonly object _tagPatternLock = new();

    public SignalRSubscriptionManager(IWildcardMatcher matcher, ILogger<SignalRSubscriptionManager> logger)
    {
        _matcher = matcher;
        _logger = logger;
    }

    // Methods for managing data patterns
    public void AddDataPattern(string dataset, string pattern)
    {
        lock (_dataPatternLock)
        {
            // A pattern already present is not added again, so a dataset holds each pattern once
            // however many connections use it; per-connection counting is done in the hub.
            var patterns = _dataPatterns.GetOrAdd(dataset, _ => new HashSet<string>());
            patterns.Add(pattern);
        }
        _logger.LogDebug("Added SignalR data pattern: {Dataset}:{Pattern}", dataset, pattern);
    }

    public void RemoveDataPattern(string dataset, string pattern)
    {
        lock (_dataPatternLock)
        {
            if (_dataPatterns.TryGetValue(dataset, out var patterns))
            {
                patterns.Remove(pattern);
                if (patterns.Count == 0)
                {
                    // An empty set is dropped so lookups for that dataset return early without
                    // taking the lock.
                    _dataPatterns.TryRemove(dataset, out _);
                }
            }
        }
        _logger.LogDebug("Removed SignalR data pattern: {Dataset}:{Pattern}", dataset, pattern);
    }

    /// <summary>
    /// Get all data subscription groups that should receive a tag update
    /// </summary>
    /// <param name="dataset">The dataset the tag belongs to</param>
    /// <param name="tagname">The tag name to check for matches</param>
    /// <returns>List of SignalR group names (e.g., "data-Dataset1-tag.*")</returns>
    public List<string> GetMatchingDataGroups(string dataset, string tagname)
    {
        var matchingGroups = new List<string>();

        if (!_dataPatterns.TryGetValue(dataset, out var patterns))
            return matchingGroups;
        
        string[] patternsCopy;
        lock (_dataPatternLock)
        {
            // Copying under the lock lets matching run unlocked while other calls add or remove
            // patterns.
            patternsCopy = patterns.ToArray();
        }

        foreach (var pattern in patternsCopy)
        {
            if (_matcher.MatchesPattern(tagname, pattern))
            {
                // E.g. dataset ds1 with patterns area/+ and plant.#, tag area/t1: only area/+
                // matches, giving data-ds1-area/+.
                matchingGroups.Add($"data-{dataset}-{pattern}");
            }
        }

        return matchingGroups;
    }

    // Methods for managing tag patterns
    public void AddTagPattern(string dataset, string pattern)
    {
        lock (_tagPatternLock)
        {
            var patterns = _tagPatterns.GetOrAdd(dataset, _ => new HashSet<string>());
            patterns.Add(pattern);
        }
        _logger.LogDebug("Added SignalR tag pattern: {Dataset}:{Pattern}", dataset, pattern);
    }

    public void RemoveTagPattern(string dataset, string pattern)
    {
        lock (_tagPatternLock)
        {
            if (_tagPatterns.TryGetValue(dataset, out var patterns))
            {
                patterns.Remove(pattern);
                if (patterns.Count == 0)
                {
                    _tagPatterns.TryRemove(dataset, out _);
                }
            }
        }
        _logger.LogDebug("Removed SignalR tag pattern: {Dataset}:{Pattern}", dataset, pattern);
    }

    /// <summary>
    /// Same as GetMatchingDataGroups, over the tag-pattern sets and with tag- group names.
    /// </summary>
    public List<string> GetMatchingTagGroups(string dataset, string tagname)
    {
        var matchingGroups = new List<string>();

        if (!_tagPatterns.TryGetValue(dataset, out var patterns))
            return matchingGroups;
        
        string[] patternsCopy;
        lock (_tagPatternLock)
        {
            patternsCopy = patterns.ToArray();
        }

        foreach (var pattern in patternsCopy)
        {
            if (_matcher.MatchesPattern(tagname, pattern))
            {
                matchingGroups.Add($"tag-{dataset}-{pattern}");
            }
        }

        return matchingGroups;
    }
}
