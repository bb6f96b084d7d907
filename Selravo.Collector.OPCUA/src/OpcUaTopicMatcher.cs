using System.Text.RegularExpressions;

namespace Selravo.Collector.OPCUA;

/// <summary>
/// Pure string/array topic-and-browse-path matching used to decide which
/// subscription (binding) entries apply to a node and to name it. Kept in a
/// static helper so the segment-matching rules are unit-testable
/// without constructing a <see cref="Plugin"/>.
/// </summary>
internal static class OpcUaTopicMatcher
{
  /// <summary>
  /// Splitting on these cuts the topic at its first wildcard segment, e.g. "Plant.Line1.+.Temp"
  /// -&gt; "Plant.Line1".
  /// </summary>
  private static readonly string[] TopicSplitSeparators = { ".#", ".+" };

  /// <summary>
  /// The literal leading path of a topic subscription entry, split into its
  /// segments - everything before any trailing wildcard. Returns null when
  /// there is no literal base path to anchor a filter (empty, or a wildcard
  /// at the top level).
  /// </summary>
  internal static List<string>? ParseBasePath(string topic)
  {
    var basePath = topic.Split(TopicSplitSeparators, StringSplitOptions.None)[0];
    // A top-level wildcard such as "#" or "+.Temp" leads the base path, which gives no anchor.
    if (string.IsNullOrWhiteSpace(basePath) || basePath.Split('.')[0] is "#" or "+")
      return null;
    return basePath.Split('.').ToList();
  }

  /// <summary>
  /// Matches a topic (which may contain +/# wildcards) against a node's
  /// browse-path segments. + matches exactly one segment; # matches any
  /// number of trailing segments; a literal node segment that itself contains
  /// dots (e.g. "Decibels.Raw") is matched by joining consecutive topic parts
  /// back together before comparing.
  /// </summary>
  internal static bool MatchesTopicSegments(string topic, List<string> nodeSegments) =>
    MatchSegments(topic.Split('.'), 0, nodeSegments, 0);

  private static bool MatchSegments(string[] topicParts, int ti, List<string> nodeSegments, int ni)
  {
    if (ti == topicParts.Length) return ni == nodeSegments.Count;
    // "#" is checked before the end-of-node test, so it also matches zero remaining segments.
    if (topicParts[ti] == "#") return true;
    if (ni == nodeSegments.Count) return false;
    if (topicParts[ti] == "+") return MatchSegments(topicParts, ti + 1, nodeSegments, ni + 1);

    // Spans are tried shortest first, and the first join equal to the node segment wins. For
    // example, "Mic.Decibels.Raw" against ["Mic","Decibels.Raw"] fails at span 1 and matches at
    // span 2. The comparison is ordinal and case-sensitive.
    for (int span = 1; ti + span <= topicParts.Length; span++)
    {
      var part = topicParts[ti + span - 1];
      // A join never crosses a wildcard, because a literal node segment cannot contain one.
      if (part == "+" || part == "#") break;
      if (string.Join(".", topicParts, ti, span) == nodeSegments[ni])
        return MatchSegments(topicParts, ti + span, nodeSegments, ni + 1);
    }

    return false;
  }

  /// <summary>
  /// Strips each non-empty ignore part out of the already-joined topic name,
  /// then trims leftover leading/trailing dots.
  /// </summary>
  internal static string ApplyIgnoreParts(string name, IEnumerable<string>? ignoreParts)
  {
    if (ignoreParts == null)
      return name;
    foreach (var part in ignoreParts.Where(p => !string.IsNullOrEmpty(p)))
      name = Regex.Replace(name, Regex.Escape(part), string.Empty);
    return name.Trim('.');
  }

  /// <summary>
  /// Maps each segment of the topic definition to the node's browse-path
  /// segment at the same position (case-insensitive keys), matched by index.
  /// "_" placeholder segments are skipped; mapping stops at the shorter of
  /// the two paths.
  /// </summary>
  internal static Dictionary<string, string> BuildTopicSegmentDictionary(List<string> nodeSegments, string topicDefinition)
  {
    var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    if (nodeSegments.Count == 0 || string.IsNullOrWhiteSpace(topicDefinition))
      return result;

    var definitionParts = topicDefinition.Split('.');
    for (int i = 0; i < definitionParts.Length && i < nodeSegments.Count; i++)
    {
      if (definitionParts[i] == "_")
        continue;
      // Repeated definition names overwrite earlier ones, ignoring case. For example, "Area._.Tag"
      // with ["P1","L2","T3"] gives Area=P1, Tag=T3.
      result[definitionParts[i]] = nodeSegments[i];
    }
    return result;
  }
}
