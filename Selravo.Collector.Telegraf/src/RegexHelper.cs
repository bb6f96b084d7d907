/*
 * Source-generated regexes that match a whole string wrapped in double or single square brackets.
 */
using System.Text.RegularExpressions;

namespace Selravo.Collector.Telegraf;

public static partial class RegexHelper
{
    /// <summary>
    /// The inner text, which holds no brackets, is captured as content.
    /// </summary>
    [GeneratedRegex(@"^\[\[(?<content>[^\[\]]+)\]\]$")]
    public static partial Regex DoubleBracketRegex();

    [GeneratedRegex(@"^\[([^\[\]]+)\]$")]
    public static partial Regex PlaceholderRegex();
}
