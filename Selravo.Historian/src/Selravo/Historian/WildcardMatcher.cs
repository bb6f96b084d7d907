/*
 * Matches tag names against wildcard patterns in which + stands for one segment and a trailing #
 * for the rest of the name, with /, . and ] as segment separators. Each pattern becomes a
 * case-insensitive compiled regex cached per pattern, and each tag-and-pattern result is cached
 * too. GetMatchingTagsAsync applies the matcher to a dataset's full tag list fetched through
 * MediatR.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MediatR;
using Microsoft.Extensions.Logging;
using Selravo.Historian.Application.Tags;

namespace Selravo.Historian;

public class WildcardMatcher : IWildcardMatcher
{
    private readonly ISender _sender;
    private readonly ILogger<WildcardMatcher> _logger;

    // Cache compiled patterns for performance
    private readonly ConcurrentDictionary<string, CompiledPattern> _patternCache;

    // Cache recent matches to avoid repeated regex operations and lookups
    private readonly ConcurrentDictionary<string, bool> _matchCache;

    public WildcardMatcher(ISender sender, ILogger<WildcardMatcher> logger)
    {
        _sender = sender;
        _logger = logger;
        _patternCache = new();
        _matchCache = new();
    }

    public bool IsWildcardPattern(string pattern)
    {
        // Only + and # make a pattern a wildcard; null, empty or blank input never is one, and a
        // name like a.b counts as literal.
        return !string.IsNullOrWhiteSpace(pattern) &&
               (pattern.Contains('+') || pattern.Contains('#'));
    }

    public bool IsValidWildcardPattern(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return false;

        // # must be at the end
        var hashIndex = pattern.IndexOf('#');
        // a/# and # pass; a/#/b fails because # is not last.
        if (hashIndex != -1 && hashIndex != pattern.Length - 1)
            return false;

        // Only one # per pattern
        if (pattern.Count(c => c == '#') > 1)
            return false;

        return true;
    }

    public bool MatchesPattern(string tagname, string pattern)
    {
        // Results are kept per tag name and pattern pair with no expiry, so a repeated pair skips
        // the regex.
        var cacheKey = $"{tagname}:{pattern}";

        var result = _matchCache.GetOrAdd(cacheKey, _ =>
            MatchesPatternInternal(tagname, pattern));

        return result;
    }

    private bool MatchesPatternInternal(string tagname, string pattern)
    {
        // Compiles the pattern on first use and reuses the regex afterwards.
        var compiled = _patternCache.GetOrAdd(pattern, CompilePattern);

        try
        {
            return compiled.Regex.IsMatch(tagname);
        }
        catch (Exception ex)
        {
            // A throwing match is logged and reported as no match, and MatchesPattern then caches
            // that false.
            _logger.LogWarning(ex, "Error matching pattern {Pattern} against tag {Tag}", pattern, tagname);
            return false;
        }
    }

    public async Task<List<string>> GetMatchingTagsAsync(string dataset, string pattern)
    {
        try
        {
            var query = new GetTagsQuery(dataset);
            var result = await _sender.Send(query);

            if (result.IsSuccess)
            {
                var matchingTags = new List<string>();

                // result.Value groups tags into chunks; every tag in every chunk is tested, so the
                // cost grows with the dataset's tag count.
                foreach (var chunk in result.Value)
                {
                    foreach (var tag in chunk.Value)
                    {
                        if (MatchesPattern(tag.Name, pattern))
                        {
                            matchingTags.Add(tag.Name);
                        }
                    }
                }

                _logger.LogDebug("Wildcard pattern {Dataset}:{Pattern} matched {Count} tags",
                    dataset, pattern, matchingTags.Count);

                return matchingTags;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting matching tags for pattern {Pattern} in dataset {Dataset}",
                pattern, dataset);
        }

        // Reached on a failed query or an exception, so callers get an empty list rather than an
        // error.
        return new List<string>();
    }

    /// <summary>
    /// The # forms that follow a separator are replaced before the bare \# fallback, which would
    /// otherwise consume them and lose the optional-suffix group.
    /// </summary>
    private CompiledPattern CompilePattern(string pattern)
    {
        // Convert wildcard pattern to regex
        var regexPattern = "^" + Regex.Escape(pattern) + "$";

        // Replace wildcard tokens while preserving hierarchy
        regexPattern = regexPattern
            .Replace("\\+", "[^\\]\\/.]+")             // + matches single segment
            .Replace("/\\#", "(/.*)?")                 // /# matches / or any path suffix
            .Replace("]\\#", "(].*)?")                 // ]# matches ] or any remaining path (Regex.Escape leaves ']' as is)
            .Replace("\\.\\#", "(\\..*)?")             // .# matches . or any remaining path
            .Replace("\\#", ".*");                     // # matches everything (fallback for # without preceding separator)

        // For area/+/temp the escaped ^area/\+/temp$ becomes ^area/[^\]\/.]+/temp$; for plant.# it
        // becomes ^plant(\..*)?$, matching plant and plant.a.b but not plantx.
        var regex = new Regex(regexPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        _logger.LogDebug("Compiled wildcard pattern: {Pattern} -> {Regex}", pattern, regexPattern);

        return new CompiledPattern
        {
            Regex = regex,
            LastUsed = DateTime.UtcNow
        };
    }

    private class CompiledPattern
    {
        public required Regex Regex { get; set; }
        public DateTime LastUsed { get; set; }
    }
}
